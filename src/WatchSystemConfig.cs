/*
 * Holds one race's watch-system settings and works out its times, location and validity from them.
 * Every derived time starts from EffectiveRaceStart: the race date, or today, plus StartTime plus
 * any postponement. The tide settings here only pass through to AppSettings and are never written
 * to the race blob. Old field names in a blob are still read once and handed to AppSettings to
 * adopt. Saving writes RaceStore first and then a JSON copy in Preferences. Loading reads
 * RaceStore first, and only the Preferences copy is migrated for role keys and schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;

namespace SyneVan
{
    /// <summary>
    /// Stored with System.Text.Json: its public settable properties make up the saved blob, and
    /// members marked JsonIgnore are computed or passed through to AppSettings.
    /// </summary>
    public class WatchSystemConfig
    {
        public string RaceName { get; set; } = "";
        public DateTime RaceDate { get; set; }
        /// <summary>
        /// Must be above zero or ValidationError fails.
        /// </summary>
        public int DurationHours { get; set; } = 24;
        public TimeSpan StartTime { get; set; }
        public DateTime RaceEndDate { get; set; }
        public int RacesPerDay { get; set; }

        // DurationHours is one race; this is the whole run of a multi-day regatta.
        public static int? DurationFromRegattaRange(DateTime firstDay, TimeSpan startTime, DateTime lastDay)
            => CourseTypes.RegattaDurationHours(firstDay, startTime, lastDay);

        /// <summary>
        /// Added to EffectiveRaceStart, so it moves the gun and every time worked out from it.
        /// </summary>
        public int StartPostponementMinutes { get; set; } = 0;
        /// <summary>
        /// Null means the watch starts at the gun rounded up to the next hour; see
        /// EffectiveWatchStart.
        /// </summary>
        public TimeSpan? WatchStartTime { get; set; }
        /// <summary>
        /// A time of day, placed on or before the gun by EffectiveBoatCall.
        /// </summary>
        public TimeSpan? BoatCallTime { get; set; }
        public List<ClassStart> ClassStarts { get; set; } = new List<ClassStart>();
        public Guid RaceId { get; set; }

        /// <summary>
        /// Stamped on each save and after each migration; MigrateSchema applies its
        /// zero-watch-start rule only to blobs below version 1.
        /// </summary>
        private const int CurrentConfigVersion = 1;
        private const string BlobKey = "LastWatchConfig";

        public int ConfigVersion { get; set; }

        public int TotalCrew { get; set; }

        public int CrewInWatches => TotalCrew;
        public bool RollingShifts { get; set; }
        public bool IncludeStandby { get; set; }
        public bool ShortenNightWatches { get; set; }

        /// <summary>
        /// Only the hour of the time is read. The defaults of 18 and 6 wrap past midnight: hour 23
        /// is night (23 &gt;= 18), hour 5 is night (5 &lt; 6) and hour 12 is not. If start is below
        /// end, for example 1 to 5, the night falls inside one day. Equal hours mean there is no
        /// night at all.
        /// </summary>
        public bool IsNightAt(DateTime local)
        {
            if (NightStartHour == NightEndHour) return false;
            int h = local.Hour;
            if (NightStartHour >= NightEndHour)
                return h >= NightStartHour || h < NightEndHour;
            return h >= NightStartHour && h < NightEndHour;
        }
        public int MinOnWatchHours { get; set; } = 3;
        public int MaxOnWatchHours { get; set; } = 4;
        public int NightStartHour { get; set; } = 18;
        public int NightEndHour { get; set; } = 6;
        public int NightWatchShortenHours { get; set; } = 1;
        /// <summary>
        /// ValidationError accepts only 1 to 23.
        /// </summary>
        public int MinSleepHours { get; set; } = 9;
        public int HandoverLeadMinutes { get; set; } = 12;
        public int MaxHelmMinutes { get; set; } = 120;
        public bool ShowStartRolesOnChart { get; set; } = true;
        public string SelectedSystemCode { get; set; } = "";
        public string SecondarySystemCode { get; set; } = "";

        public int? BoatUtcOffsetMinutes { get; set; }

        /// <summary>
        /// Kept so old blobs can be read: MigrateSchema turns this and SecondarySystemCode into one
        /// SystemChangeovers entry and then clears both.
        /// </summary>
        public DateTime? SecondarySystemStartsAt { get; set; }

        public List<SystemChangeover> SystemChangeovers { get; set; } = new List<SystemChangeover>();

        /// <summary>
        /// Builds a new filtered and sorted list on each read, so edits to the result do not reach
        /// SystemChangeovers; HasSecondarySystem builds it again too.
        /// </summary>
        [JsonIgnore]
        public List<SystemChangeover> ValidChangeovers =>
            SystemChangeovers.Where(c => c.IsComplete).OrderBy(c => c.StartsAt).ToList();

        [JsonIgnore]
        public bool HasSecondarySystem => ValidChangeovers.Count > 0;

        /// <summary>
        /// Keyed by role name. On a Preferences load, MigrateRoleKeys renames old keys and moves
        /// the Skipper and Crew Boss entries out into the single ids below.
        /// </summary>
        public Dictionary<string, List<Guid>> RaceSpecialistIds { get; set; } = new Dictionary<string, List<Guid>>();

        // Each role's template as it stood while the sick list was non-empty. A
        // dictionary rather than one remembered note, so changing role during the
        // window cannot overwrite it; emptied when the list empties, and across a
        // race.
        public Dictionary<string, List<string>> SickCrewRoleMemory { get; set; } = new Dictionary<string, List<string>>();

        // Skipper and Crew Boss are single people, not lists. Saved separately so
        // an availability record in RaceSpecialistIds cannot take one over.
        public Guid? SkipperId { get; set; }
        /// <summary>
        /// That migration fills either id from the first id under the old key, but only while the
        /// id is still null.
        /// </summary>
        public Guid? CrewBossId { get; set; }

        // Everything else, at any count. Kept apart from CrewRoles.StartSpecialists
        // so the start chart does not draw every formation and trim line.
        public List<string> SpecialistRoles { get; set; } =
            new List<string> { CrewRoles.WatchLeader, CrewRoles.Bow };

        /// <summary>
        /// Passed to CrewRoles to build both option lists below.
        /// </summary>
        public List<string> CustomSpecialistRoles { get; set; } = new List<string>();

        public List<string> SpecialistRoleOptions() => CrewRoles.SpecialistOptions(CustomSpecialistRoles);

        /// Every name offered in the role dropdown.
        public List<string> CrewRoleOptions() => CrewRoles.AllOptions(CustomSpecialistRoles);
        public List<Guid> ChartColumnOrder { get; set; } = new List<Guid>();

        public bool IsDeliverySchedule { get; set; }
        public int RegattaRaceNumber { get; set; } = 1;
        /// <summary>
        /// Once set, IsOpenRace is false.
        /// </summary>
        public DateTime? RaceEndedAt { get; set; }
        public string RaceStartLocationPort { get; set; } = "";
        public double LatitudeDeg { get; set; }
        public double LongitudeDeg { get; set; }

        // Three steps only — the departure port, the region flag, or here. The
        // coordinates held for the port once are inputs, not a fourth level.
        private LocationTier CurrentLocationTier
        {
            // Before the gun, a start location that matches LastPort wins. Having no gun at all
            // also counts as before the gun. After the gun, any nonzero GPS fix wins, and a fix of
            // exactly 0,0 counts as absent. After that the matching port is used, and failing that
            // the region centre.
            get
            {
                // Compares the boat clock's reading for this config against the gun.
                bool beforeTheGun = !GunAt.HasValue || BoatClock.Now(this) < GunAt.Value;
                if (HasRaceStartLocation && beforeTheGun) return LocationTier.Port;
                if (LatitudeDeg != 0 || LongitudeDeg != 0) return LocationTier.Gps;
                return HasRaceStartLocation ? LocationTier.Port : LocationTier.Region;
            }
        }

        /// <summary>
        /// In the Region tier this is RegionCenter(TideRegion), which is (0, 0) for any region that
        /// method does not list.
        /// </summary>
        [JsonIgnore]
        public double EffectiveLatitude => CurrentLocationTier switch
        {
            LocationTier.Gps => LatitudeDeg,
            LocationTier.Port => RaceStartLatitudeDeg,
            _ => RegionCenter(TideRegion).Latitude,
        };

        [JsonIgnore]
        public double EffectiveLongitude => CurrentLocationTier switch
        {
            LocationTier.Gps => LongitudeDeg,
            LocationTier.Port => RaceStartLongitudeDeg,
            _ => RegionCenter(TideRegion).Longitude,
        };

        /// <summary>
        /// A label for where the position came from; in the Port tier it is the port's own name.
        /// </summary>
        [JsonIgnore]
        public string EffectiveLocationSource => CurrentLocationTier switch
        {
            LocationTier.Gps => "here",
            LocationTier.Port => RaceStartLocationPort,
            _ => "region",
        };
        /// <summary>
        /// Counts only while RaceStartLocationPort matches LastPort, ignoring case and trimming
        /// LastPort.
        /// </summary>
        public double RaceStartLatitudeDeg { get; set; }
        public double RaceStartLongitudeDeg { get; set; }

        // Nonzero isn't enough — a leftover centre from a different race would
        // otherwise still drive the switch below.
        [JsonIgnore]
        public bool HasRaceStartLocation =>
            (RaceStartLatitudeDeg != 0 || RaceStartLongitudeDeg != 0) &&
            RaceStartLocationPort.Equals(LastPort?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A fixed coordinate pair for each listed region; any other value gives (0, 0), and that
        /// is used as it stands.
        /// </summary>
        public static (double Latitude, double Longitude) RegionCenter(TideRegion region) => region switch
        {
            TideRegion.UkEurope => (50.8, -1.1),
            TideRegion.UsCanadaCaribbean => (38.0, -76.2),
            _ => (0, 0),
        };

        /// <summary>
        /// Reads and writes AppSettings, so the value is shared across races and left out of the
        /// race blob; a null is stored as "".
        /// </summary>
        [JsonIgnore]
        public string TidesStationId { get => AppSettings.TidesStationId; set => AppSettings.TidesStationId = value ?? ""; }

        /// <summary>
        /// Uses the same JSON name as the ignored property. The getter is always null, so
        /// WhenWritingNull keeps it out of every save. On read, an old blob's value reaches the
        /// setter and goes to AppSettings to adopt.
        /// </summary>
        [JsonPropertyName("TidesStationId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string LegacyTidesStationId { get => null; set => AppSettings.AdoptLegacyTidesStation(value); }

        [JsonIgnore]
        public double? TidesLatitudeDeg { get => AppSettings.TidesLatitudeDeg; set => AppSettings.TidesLatitudeDeg = value; }

        [JsonIgnore]
        public double? TidesLongitudeDeg { get => AppSettings.TidesLongitudeDeg; set => AppSettings.TidesLongitudeDeg = value; }

        [JsonIgnore]
        public string TidesLocationName { get => AppSettings.TidesLocationName; set => AppSettings.TidesLocationName = value ?? ""; }

        /// <summary>
        /// Each of the three legacy setters stores its own piece and then calls adoption with all
        /// three as they stand. Pieces not yet read are still null at that point, so adoption can
        /// run up to three times for one blob.
        /// </summary>
        [JsonPropertyName("TidesLatitudeDeg")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? LegacyTidesLatitudeDeg
        {
            get => null;
            // Holding the three in one place, so a blob carrying all of them at
            // once cannot pair a new latitude with an old longitude.
            set { _legacyTidesLat = value; AdoptLegacyTidesPlace(); }
        }

        [JsonPropertyName("TidesLongitudeDeg")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? LegacyTidesLongitudeDeg
        {
            get => null;
            set { _legacyTidesLon = value; AdoptLegacyTidesPlace(); }
        }

        /// <summary>
        /// Set only while this instance is being read from JSON.
        /// </summary>
        private double? _legacyTidesLat;
        private double? _legacyTidesLon;

        [JsonPropertyName("TidesLocationName")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string LegacyTidesLocationName
        {
            get => null;
            set { _legacyTidesName = value; AdoptLegacyTidesPlace(); }
        }

        private string _legacyTidesName;

        private void AdoptLegacyTidesPlace()
            => AppSettings.AdoptLegacyTidesPlace(_legacyTidesLat, _legacyTidesLon, _legacyTidesName);

        internal static void AdoptLegacyTidesPlace(double? lat, double? lon, string name)
            => AppSettings.AdoptLegacyTidesPlace(lat, lon, name);

        [JsonIgnore]
        public bool HasTidesLocation => TidesLatitudeDeg != null && TidesLongitudeDeg != null;

        /// <summary>
        /// With no tide position of its own, tides follow the same Gps, Port and Region steps as
        /// EffectiveLatitude.
        /// </summary>
        [JsonIgnore]
        public double TidesLatitude => TidesLatitudeDeg ?? EffectiveLatitude;

        [JsonIgnore]
        public double TidesLongitude => TidesLongitudeDeg ?? EffectiveLongitude;

        [JsonIgnore]
        public bool ShowTidesOnChart { get => AppSettings.ShowTidesOnChart; set => AppSettings.ShowTidesOnChart = value; }

        /// <summary>
        /// Nullable so that an absent field and a stored false stay different; it is read only from
        /// old blobs.
        /// </summary>
        [JsonPropertyName("ShowTidesOnChart")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? LegacyShowTidesOnChart { get => null; set => AppSettings.AdoptLegacyShowTidesOnChart(value); }

        /// <summary>
        /// Lives in AppSettings, so it never goes into the race blob.
        /// </summary>
        [JsonIgnore]
        public string WorldTidesApiKey { get => AppSettings.WorldTidesApiKey; set => AppSettings.WorldTidesApiKey = value ?? ""; }

        [JsonPropertyName("WorldTidesApiKey")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string LegacyWorldTidesApiKey { get => null; set => AppSettings.AdoptLegacyWorldTidesKey(value); }

        /// <summary>
        /// Also picks the region centre that location falls back to.
        /// </summary>
        [JsonIgnore]
        public TideRegion TideRegion { get => AppSettings.TideRegion; set => AppSettings.TideRegion = value; }

        [JsonPropertyName("TideRegion")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TideRegion? LegacyTideRegion { get => null; set => AppSettings.AdoptLegacyTideRegion(value); }

        public string ClubCode { get; set; } = "";
        public string ClubName { get; set; } = "";
        public string ClubRaceId { get; set; } = "";

        /// <summary>
        /// No initializer, so null means unset; ResetForNewRace sets it back to null.
        /// </summary>
        public List<string> ClubEntriesSeen { get; set; }

        /// <summary>
        /// Both the race id and the club code must be non-empty.
        /// </summary>
        [JsonIgnore] public bool IsFromClub => !string.IsNullOrEmpty(ClubRaceId) && !string.IsNullOrEmpty(ClubCode);
        /// <summary>
        /// Used by HasRaceStartLocation to decide whether the stored start coordinates still belong
        /// to this race.
        /// </summary>
        public string LastPort { get; set; } = "";
        public string NextPort { get; set; } = "";
        public double RaceDistanceNm { get; set; }
        public string CourseType { get; set; } = "";
        public Guid? RatingListId { get; set; }
        public string RaceReview { get; set; } = "";
        public RaceResultStatus ResultStatus { get; set; } = RaceResultStatus.NotSet;
        public int ResultOverallPosition { get; set; }
        public int ResultOverallFleet { get; set; }
        public int ResultClassPosition { get; set; }
        public int ResultClassFleet { get; set; }
        public string ResultsLink { get; set; } = "";
        public string NewsLink { get; set; } = "";
        public DateTime ResultFinishTime { get; set; }
        public int ResultElapsedMinutes { get; set; }
        public int ResultRaceCount { get; set; }

        /// <summary>
        /// A stated elapsed time wins. Otherwise it is finish minus EffectiveRaceStart, held at
        /// zero or above. For example, a 10:00 start with 15 minutes' postponement and a 14:45
        /// finish gives 4h30. An unset finish gives zero.
        /// </summary>
        [JsonIgnore]
        public TimeSpan EffectiveElapsed
        {
            get
            {
                if (ResultElapsedMinutes > 0) return TimeSpan.FromMinutes(ResultElapsedMinutes);
                if (ResultFinishTime == default) return TimeSpan.Zero;
                var span = ResultFinishTime - EffectiveRaceStart;
                return span > TimeSpan.Zero ? span : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// StartTime 11:00 with 30 minutes' postponement gives 11:30 on RaceDate. With no RaceDate
        /// the result moves along with today.
        /// </summary>
        [JsonIgnore]
        public DateTime EffectiveRaceStart => (RaceDate != default ? RaceDate.Date : DateTime.Today)
            + StartTime + TimeSpan.FromMinutes(StartPostponementMinutes);

        /// <summary>
        /// Only the date decides this, so a StartTime of 00:00 still counts as a start.
        /// </summary>
        [JsonIgnore]
        public bool HasRaceStart => RaceDate != default;

        [JsonIgnore]
        public bool IsOpenRace => RaceId != Guid.Empty && HasRaceStart && !RaceEndedAt.HasValue;
        public string WhatsAppGroupLink { get; set; } = "";
        public string RaceEntryUrl { get; set; } = "";

        /// <summary>
        /// Null without a race date; CurrentLocationTier counts that as before the gun.
        /// </summary>
        public DateTime? GunAt => HasRaceStart ? EffectiveRaceStart : null;

        public bool HasCurrentRace(int raceCrewCount, bool hasSchedule) =>
            !string.IsNullOrWhiteSpace(RaceName) || raceCrewCount != 0 || hasSchedule;

        /// <summary>
        /// StartTime is a time of day, but it means a different day for a later class. The
        /// result is brought back inside a twelve-hour window rather than dated literally,
        /// since a wrong calendar day would otherwise be shown as a start date.
        /// </summary>
        public DateTime StartForClass(string className)
        {
            // An empty or whitespace class name, a class not in the list, or a class with no
            // StartTime all return the race's own gun.
            var gun = EffectiveRaceStart;
            var name = (className ?? "").Trim();
            if (name.Length == 0) return gun;

            // The first entry wins, matched after trimming and ignoring case.
            var starter = ClassStarts.FirstOrDefault(c =>
                string.Equals((c.Class ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (starter?.StartTime is not { } local) return gun;

            var baseDate = RaceDate != default ? RaceDate.Date : DateTime.Today;
            // ApMinutes shifts this one class the way StartPostponementMinutes shifts the race.
            var start = baseDate + local + TimeSpan.FromMinutes(starter.ApMinutes);

            // Moves by whole days until the start is within twelve hours of the gun; a gap of
            // exactly twelve hours is left alone. For example, with a gun at 23:00 and a class at
            // 00:30, the same-date 00:30 is 22.5 hours earlier, so it moves a day on to 1.5 hours
            // after the gun.
            var window = TimeSpan.FromHours(12);
            while (start - gun > window) start = start.AddDays(-1);
            while (gun - start > window) start = start.AddDays(1);
            return start;
        }

        /// The next start's time and classes, from the listed starts compared per start
        /// rather than by their stated times: a later class's time lands on another day,
        /// as the result is brought back inside a twelve-hour window. The race's own start
        /// counts even with no classes. Null with no starts at all.
        public (DateTime At, string What)? NextStartSequence(DateTime now)
        {
            // Null when there are no class starts, even if the race's own start is still ahead.
            if (ClassStarts.Count == 0) return null;

            // The race's own start counts only while it is still in the future.
            var ours = EffectiveRaceStart is { } e && e > now ? e : (DateTime?)null;
            DateTime? next = null;
            foreach (var cs in ClassStarts)
            {
                // Incomplete entries are skipped, and starts at or before now are already past.
                if (!cs.IsComplete) continue;
                var start = StartForClass(cs.Class);
                if (start <= now) continue;
                if (next == null || start < next.Value) next = start;
            }

            DateTime gun;
            // The earlier of our start and the next class start is chosen; a tie goes to our
            // start.
            if (ours is { } o && (next == null || o <= next.Value)) gun = o;
            else if (next is { } n) gun = n;
            else return null;

            // Lists only classes whose start equals the chosen time exactly, trimmed and kept once
            // each ignoring case.
            var classes = ClassStarts
                .Where(cs => cs.IsComplete && StartForClass(cs.Class) == gun)
                .Select(cs => cs.Class.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Our start at 10:00 with class A also at 10:00 gives "Our start · A". A class B alone
            // at 09:50 gives just "B".
            var what = ours is { } o2 && gun == o2
                ? (classes.Count > 0 ? "Our start · " + string.Join(", ", classes) : "Our start")
                : string.Join(", ", classes);
            return (gun, what);
        }

        [JsonIgnore]
        public DateTime EffectiveWatchStart
        {
            get
            {
                // A set watch time goes on the race date and moves one day later only if it falls
                // before the gun. For example, a gun at 11:30 and a watch at 08:00 gives 08:00 the
                // next day.
                var today = RaceDate != default ? RaceDate.Date : DateTime.Today;
                var gun = EffectiveRaceStart;
                if (WatchStartTime is { } w)
                {
                    var candidate = today + w;
                    if (candidate < gun) candidate = candidate.AddDays(1);
                    return candidate;
                }
                // With no set time the gun is rounded up: 11:30 gives 12:00 on the same day.
                var rounded = RoundUpToHour(gun.TimeOfDay);
                var defaultWatch = (gun.Date + rounded);
                // A gun at 23:30 rounds to 00:00, which is before the gun on its own date, so it
                // moves to 00:00 the next day.
                if (defaultWatch < gun) defaultWatch = defaultWatch.AddDays(1);
                return defaultWatch;
            }
        }

        /// <summary>
        /// Whole hours stay as they are, and any minutes, seconds or milliseconds carry to the next
        /// hour. 23:xx wraps to 00:00, and the caller moves the day forward.
        /// </summary>
        public static TimeSpan RoundUpToHour(TimeSpan timeOfDay)
        {
            if (timeOfDay.Minutes == 0 && timeOfDay.Seconds == 0 && timeOfDay.Milliseconds == 0)
                return timeOfDay;
            return TimeSpan.FromHours((timeOfDay.Hours + 1) % 24);
        }

        [JsonIgnore]
        public DateTime? EffectiveBoatCall
        {
            get
            {
                // The call time goes on the race date and moves back one day if it falls after the
                // gun. A gun at 00:30 with a call at 23:00 gives the evening before. A call
                // exactly at the gun stays.
                if (BoatCallTime is not { } t) return null;
                var today = RaceDate != default ? RaceDate.Date : DateTime.Today;
                var candidate = today + t;
                var gun = EffectiveRaceStart;
                if (candidate > gun) candidate = candidate.AddDays(-1);
                return candidate;
            }
        }

        public bool IsValid => ValidationError.Length == 0;

        /// <summary>
        /// Checks run in this order and only the first failure is returned, so an empty string
        /// means every check passed.
        /// </summary>
        public string ValidationError
        {
            get
            {
                if (MinOnWatchHours <= 0 || MaxOnWatchHours <= 0)
                    return "ON watch hours must be greater than zero.";
                if (MinOnWatchHours > MaxOnWatchHours)
                    return "Minimum ON watch time can't exceed maximum.";
                if (MinSleepHours <= 0 || MinSleepHours >= 24)
                    return "Minimum sleep hours must be between 1 and 23.";
                if (DurationHours <= 0)
                    return "Race duration must be greater than zero.";
                return string.Empty;
            }
        }

        /// <summary>
        /// Gives the race a new id and clears everything that belongs to one race. Watch rules,
        /// specialist roles, custom roles, the selected system, reminders and the GPS fix are kept.
        /// </summary>
        public void ResetForNewRace()
        {
            RaceId = Guid.NewGuid();
            BoatUtcOffsetMinutes = null;
            RaceName = "";
            RaceDate = default;
            RaceEndDate = default;
            RacesPerDay = 0;
            BoatCallTime = null;
            StartPostponementMinutes = 0;
            ClassStarts = new List<ClassStart>();
            SecondarySystemCode = "";
            SecondarySystemStartsAt = null;
            SystemChangeovers = new List<SystemChangeover>();
            WhatsAppGroupLink = "";
            RaceEntryUrl = "";
            ClubCode = "";
            ClubName = "";
            ClubRaceId = "";
            ClubEntriesSeen = null;
            RaceDistanceNm = 0;
            // Clearing LastPort with the start coordinates and port leaves HasRaceStartLocation
            // false until both are set again.
            LastPort = "";
            NextPort = "";
            RaceStartLatitudeDeg = 0;
            RaceStartLongitudeDeg = 0;
            RaceStartLocationPort = "";
            CourseType = "";
            ResultStatus = RaceResultStatus.NotSet;
            ResultOverallPosition = 0;
            ResultOverallFleet = 0;
            ResultClassPosition = 0;
            ResultClassFleet = 0;
            RaceReview = "";
            ResultsLink = "";
            NewsLink = "";
            ResultFinishTime = default;
            ResultElapsedMinutes = 0;
            ResultRaceCount = 0;
            SkipperId = null;
            CrewBossId = null;
            RaceSpecialistIds = new Dictionary<string, List<Guid>>();
            SickCrewRoleMemory = new Dictionary<string, List<string>>();
            ChartColumnOrder = new List<Guid>();
            IsDeliverySchedule = false;
            RaceEndedAt = null;
            RegattaRaceNumber = 1;
        }

        /// <summary>
        /// Stamps the version, then writes to RaceStore and after that the Preferences copy. The
        /// cloud change is noted last unless noteChange is false. Members marked JsonIgnore do not
        /// go into the blob, so tide settings reach storage only through AppSettings.
        /// </summary>
        public static void SaveToPreferences(WatchSystemConfig config, bool noteChange = true)
        {
            config.ConfigVersion = CurrentConfigVersion;
            RaceStore.TryWriteCurrent(config);
            var blob = System.Text.Json.JsonSerializer.Serialize(config);
            Preferences.Set(BlobKey, blob);
            if (noteChange) CloudSync.NoteLocalChange();
        }

        /// Compatibility copy for rollback only.
        internal static void MirrorCurrentRaceToBlob()
        {
            // Makes the Preferences copy match RaceStore's current race. With none there, the copy
            // is removed, so a raw load then returns a fresh config.
            if (RaceStore.TryReadCurrent(out var config))
                Preferences.Set(BlobKey, System.Text.Json.JsonSerializer.Serialize(config));
            else
                Preferences.Remove(BlobKey);
        }

        /// When nothing is stored, the legacy blob below stays the read path.
        public static WatchSystemConfig LoadFromPreferences()
        {
            // A config read from RaceStore is returned without the role-key or schema migrations.
            if (RaceStore.TryReadCurrent(out var stored)) return stored;
            return LoadFromPreferencesRaw();
        }

        internal static WatchSystemConfig LoadFromPreferencesRaw()
        {
            // A missing key gives a config with all defaults.
            string blob = Preferences.Get(BlobKey, "");
            if (string.IsNullOrEmpty(blob))
                return new WatchSystemConfig();
            try
            {
                // A JSON null literal also gives a fresh config.
                var loaded = System.Text.Json.JsonSerializer.Deserialize<WatchSystemConfig>(blob)
                    ?? new WatchSystemConfig();
                // Role keys are migrated before the schema.
                MigrateRoleKeys(loaded);
                MigrateSchema(loaded);
                return loaded;
            }
            catch (System.Text.Json.JsonException)
            {
                // Malformed JSON gives defaults; other exception types still propagate.
                return new WatchSystemConfig();
            }
        }

        /// <summary>
        /// Runs on every raw load, not only on old versions.
        /// </summary>
        private static void MigrateSchema(WatchSystemConfig config)
        {
            // A zero start-and-end gun was once written for "no time" rather than
            // 00:00, and an empty entry fields as zero.
            if (config.ConfigVersion < 1 && config.WatchStartTime == TimeSpan.Zero)
                config.WatchStartTime = null;

            // Copies the old single changeover only when the list is empty, so loading again never
            // adds it twice.
            if (!string.IsNullOrWhiteSpace(config.SecondarySystemCode) &&
                config.SecondarySystemStartsAt is { } altStart &&
                config.SystemChangeovers.Count == 0)
            {
                config.SystemChangeovers.Add(new SystemChangeover
                {
                    SystemCode = config.SecondarySystemCode,
                    StartsAt = config.SecondarySystemStartsAt,
                });
            }
            // Cleared even when changeovers already existed, and in that case the old pair is
            // dropped.
            config.SecondarySystemCode = "";
            config.SecondarySystemStartsAt = null;
            config.ConfigVersion = CurrentConfigVersion;
        }

        /// <summary>
        /// Matched exactly and case-sensitively, because the dictionary is built with the default
        /// comparer.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyRoleKeys = new Dictionary<string, string>
        {
            ["Helms"] = CrewRoles.Helm,
            ["Bows"] = CrewRoles.Bow,
            ["Watch Leaders"] = CrewRoles.WatchLeader,
            ["Crew Captain"] = CrewRoles.CrewBoss,
        };

        private static void MigrateRoleKeys(WatchSystemConfig config)
        {
            for (int i = 0; i < config.SpecialistRoles.Count; i++)
                if (LegacyRoleKeys.TryGetValue(config.SpecialistRoles[i], out var migrated))
                    config.SpecialistRoles[i] = migrated;

            // The dictionary is rebuilt only if an old key is present. If an old and a new name
            // map to the same role, one list replaces the other.
            if (config.RaceSpecialistIds.Keys.Any(LegacyRoleKeys.ContainsKey))
            {
                var rekeyed = new Dictionary<string, List<Guid>>();
                foreach (var kvp in config.RaceSpecialistIds)
                    rekeyed[LegacyRoleKeys.TryGetValue(kvp.Key, out var m) ? m : kvp.Key] = kvp.Value;
                config.RaceSpecialistIds = rekeyed;
            }

            // Only the first id fills the single Skipper slot, and the list entry is removed in
            // every case.
            if (config.RaceSpecialistIds.TryGetValue(CrewRoles.Skipper, out var skippers))
            {
                if (config.SkipperId == null && skippers.Count > 0)
                    config.SkipperId = skippers[0];
                config.RaceSpecialistIds.Remove(CrewRoles.Skipper);
            }
            if (config.RaceSpecialistIds.TryGetValue(CrewRoles.CrewBoss, out var bosses))
            {
                if (config.CrewBossId == null && bosses.Count > 0)
                    config.CrewBossId = bosses[0];
                config.RaceSpecialistIds.Remove(CrewRoles.CrewBoss);
            }
            // Removed after the moves above, so neither single role stays in the list of
            // specialist roles.
            config.SpecialistRoles.RemoveAll(r => r == CrewRoles.Skipper || r == CrewRoles.CrewBoss);
        }

        /// <summary>
        /// Each new config starts with the default reminder rules, and ResetForNewRace keeps them.
        /// </summary>
        public List<ReminderRule> Reminders { get; set; } = ReminderRule.Defaults();

        /// <summary>
        /// Used only by CurrentLocationTier and the Effective location properties that switch on
        /// it.
        /// </summary>
        private enum LocationTier
        {
            Gps = 0,
            Port = 1,
            Region = 2,
        }
    }
}
