/*
 * Converts the app's three race records to and from rows in the local SQLite database: a planned
 * calendar entry, a finished archive entry and the live watch configuration. Each record becomes a
 * Row (typed columns, a watch-settings block, child lists and a JSON remainder). WriteAll and
 * FillLocked push the rows through WriteAllLocked and WriteRow inside one transaction. ReadRows
 * rebuilds Rows for one status in the current scope, and the To* methods turn them back into
 * records. The static _filled flag is the one piece of shared state; it decides whether an empty
 * read counts as success, and a write or a committed backfill sets it.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SyneVan;

/// <summary>
/// The race store: one row per race in the local database, for the calendar's
/// planned races, the race in progress and the finished archive.
///
/// The whole watch configuration is kept. The fields anything reads get typed
/// columns and child tables (crew, class starts, system changeovers,
/// specialists, chart column order, reminders), and the rest rides along as a
/// JSON remainder.
///
/// ONE STATUS is live at a time — the race now in progress. Planned rows are
/// the preloaded schedule, finished are the archive.
/// </summary>
static class RaceStore
{
	/// <summary>
	/// These strings are what the status column holds, and WriteRow's SQL compares against the
	/// literals 'finished' and 'current', so renaming a value means changing that SQL too.
	/// </summary>
	internal const string StatusPlanned = "planned";
	internal const string StatusCurrent = "current";
	internal const string StatusFinished = "finished";

	/// <summary>
	/// Kind values for race_crew rows. ReadRows routes picked to PickedCrew; it routes any other
	/// kind to SailedCrew, with Sailed true only for the sailed kind.
	/// </summary>
	const string KindPicked = "picked";
	const string KindSailed = "sailed";
	const string KindSailedName = "sailed_name";

	/// <summary>
	/// Whether the rows hold this run's races: set once a backfill has been
	/// committed or a write has succeeded, false at every process start and
	/// cleared by <see cref="ResetForFactoryReset"/>. A write never clears it.
	/// </summary>
	static bool _filled;

	/// <summary>All rows of the given status, the whole record.</summary>
	internal static bool TryReadPlanned(out List<UpcomingRace> races)
	{
		// The list is filled inside the query callback, so it holds only what was read before
		// LocalStore.TryQuery returned.
		var list = new List<UpcomingRace>();
		var any = false;
		var ok = LocalStore.TryQuery(conn =>
		{
			// ReadRows returns rows in seq order, which is the list index they were written with,
			// so the calendar comes back in the order it was saved.
			foreach (var r in ReadRows(conn, StatusPlanned))
			{
				any = true;
				list.Add(ToUpcoming(r));
			}
		});
		// races is set even when the method returns false, so callers always get a list, possibly
		// empty.
		races = list;
		// An empty read is only trusted once this run has filled or written the rows.
		return ok && (any || Filled());
	}

	/// <inheritdoc cref="TryReadPlanned"/>
	internal static bool TryReadFinished(out List<RaceArchiveEntry> races)
	{
		var list = new List<RaceArchiveEntry>();
		var any = false;
		var ok = LocalStore.TryQuery(conn =>
		{
			foreach (var r in ReadRows(conn, StatusFinished))
			{
				any = true;
				// Each row goes through ToArchive, which undoes FromArchive's id swap and crew
				// placeholders.
				list.Add(ToArchive(r));
			}
		});
		races = list;
		// As with the planned read, an empty archive is reported as a failure until this run has
		// filled or written the rows.
		return ok && (any || Filled());
	}

	/// <summary>The race in progress — false when none is running.</summary>
	internal static bool TryReadCurrent(out WatchSystemConfig config)
	{
		// Stays null unless a current row exists, which is how "no race running" is told apart
		// from a failed query.
		WatchSystemConfig? found = null;
		var ok = LocalStore.TryQuery(conn =>
		{
			var rows = ReadRows(conn, StatusCurrent);
			// Only the first current row in seq order is used; WriteAll tombstones any other
			// current row, so normally there is at most one.
			if (rows.Count > 0) found = ToConfig(rows[0]);
		});
		// Callers get a default config (with Guid.Empty) rather than null when nothing is found or
		// the query fails.
		config = found ?? new WatchSystemConfig();
		return ok && found != null;
	}

	// Each write replaces the whole list of its status; rows missing from the
	// list are tombstoned.

	internal static bool TryWritePlanned(List<UpcomingRace> races) =>
		WriteAll(StatusPlanned, races.Select((r, i) => FromUpcoming(r, i)).ToList());

	/// <summary>
	/// The seq of each row is its index in the list, so the archive keeps the caller's order on the
	/// next read.
	/// </summary>
	internal static bool TryWriteFinished(List<RaceArchiveEntry> races) =>
		WriteAll(StatusFinished, races.Select((r, i) => FromArchive(r, i)).ToList());

	/// <summary>
	/// Only ever records a race with an identity. A default config is not
	/// "no race" — it carries <c>Guid.Empty</c> and is not written.
	/// </summary>
	internal static bool TryWriteCurrent(WatchSystemConfig config)
	{
		// Refused before touching the store, so a rejected write also leaves _filled unchanged.
		if (config.RaceId == Guid.Empty) return false;
		// The keep set in WriteAllLocked holds only this race's id, so writing race B while race A
		// is the current row tombstones A's current row. A row of A that is already finished keeps
		// its status, because the tombstone query only looks at current rows.
		return WriteAll(StatusCurrent, new List<Row> { FromConfig(config) });
	}

	/// <summary>
	/// Backfill from the blobs — the one-time carry for an existing install.
	/// </summary>
	/// <param name="conn">The caller's connection.</param>
	internal static void FillLocked(SqliteConnection conn)
	{
		// The three sources are read before the transaction opens, so a failing loader leaves the
		// database untouched.
		var planned = FileManager.LoadUpcomingRacesRaw();
		var finished = FileManager.LoadRaceArchiveRaw();
		var current = WatchSystemConfig.LoadFromPreferencesRaw();

		// One transaction for all three statuses, so a crash part way leaves none of them written
		// and the backfill can run again.
		using var tx = conn.BeginTransaction();
		WriteAllLocked(conn, tx, StatusPlanned, planned.Select((r, i) => FromUpcoming(r, i)).ToList());
		WriteAllLocked(conn, tx, StatusFinished, finished.Select((r, i) => FromArchive(r, i)).ToList());
		// A current config without an identity is skipped, matching the rule TryWriteCurrent
		// keeps.
		if (current.RaceId != Guid.Empty) WriteAllLocked(conn, tx, StatusCurrent, new List<Row> { FromConfig(current) });
		// If anything above throws, Commit is never reached; the transaction is disposed
		// uncommitted and _filled stays false.
		tx.Commit();

		// Set only now the backfill has been committed.
		_filled = true;
	}

	/// <inheritdoc cref="_filled"/>
	static bool Filled() => _filled;

	/// <summary>
	/// Marks the rows as already filled for this run.
	/// </summary>
	internal static void NoteAlreadyFilled() => _filled = true;

	/// <summary>
	/// FactoryReset — forgets that the rows were filled during this run.
	/// </summary>
	internal static void ResetForFactoryReset()
	{
		// After this, an empty read fails again until a backfill commits or a write succeeds.
		_filled = false;
	}

	// ===== Ids =====

	/// <summary>
	/// Races carry a Guid in memory and an id string in the store; an id that
	/// does not parse reads as <c>Guid.Empty</c>.
	/// </summary>
	static Guid ParseId(string? id) => Guid.TryParse(id, out var g) ? g : Guid.Empty;

	// ===== Row -> record =====

	static UpcomingRace ToUpcoming(Row r) => new()
	{
		Id = ParseId(r.Id), Name = r.Name, Date = r.RaceDate ?? default,
		StartTime = TimeSpan.FromMinutes(r.StartTimeMin),
		DurationHours = r.DurationHours, FromPort = r.FromPort, ToPort = r.ToPort,
		BoatCallTime = r.BoatCallMin is { } c ? TimeSpan.FromMinutes(c) : null,
		WhatsAppGroupLink = r.WhatsAppLink, RaceEntryUrl = r.EntryUrl,
		RaceDistanceNm = r.DistanceNm, CourseType = r.CourseType,
		RaceEndDate = r.RaceEndDate ?? default, RacesPerDay = r.RacesPerDay,
		SelectedCrewIds = r.PickedCrew.Select(c => c.CrewId).ToList(),
		SelectedFleetIds = r.Rest.SelectedFleetIds ?? new(),
		HomeRivalIds = r.Rest.HomeRivalIds ?? new(),
		RatingListId = r.RatingListId,
		ClassStarts = r.ClassStarts.Select(c => new ClassStart
			{ Class = c.Class, StartTime = c.StartMin is { } m ? TimeSpan.FromMinutes(m) : null, ApMinutes = c.ApMinutes }).ToList(),
		// Null-tolerant for rows written before these fields.
		ClubCode = r.Rest.ClubCode ?? "", ClubName = r.Rest.ClubName ?? "",
		ClubRaceId = r.Rest.ClubRaceId ?? "",
		ClubEntriesSeen = r.Rest.ClubEntriesSeen, ClubDetailsSeen = r.Rest.ClubDetailsSeen,
	};

	/// <summary>
	/// Rebuilds an archive entry, reversing FromArchive's id layout and crew placeholders.
	/// </summary>
	static RaceArchiveEntry ToArchive(Row r)
	{
		// Built once because it feeds both the full changeover list and the first-changeover
		// fields below.
		var changeovers = r.Changeovers.Select(c => new SystemChangeover
			{ SystemCode = c.SystemCode, StartsAt = c.StartsAt }).ToList();
		// Id mapping example: an entry with Id A and RaceId R is stored as row id R with
		// archive_row_id A and reads back as Id A, RaceId R. An entry without a race is stored as
		// row id A with no archive_row_id and reads back as Id A, RaceId Guid.Empty.
		return new RaceArchiveEntry
		{
			Id = r.ArchiveRowId ?? ParseId(r.Id),
			RaceId = r.ArchiveRowId.HasValue ? ParseId(r.Id) : Guid.Empty,
			Name = r.Name, StartedAt = r.StartedAt ?? default, EndedAt = r.EndedAt ?? default,
			DurationHours = r.DurationHours, FromPort = r.FromPort, ToPort = r.ToPort,
			CourseType = r.CourseType, RaceEndDate = r.RaceEndDate ?? default,
			RacesPerDay = r.RacesPerDay,
			CrewNames = r.SailedCrew.Select(c => c.Name).ToList(),
			CrewIds = r.SailedCrew.Where(c => c.Sailed).Select(c => c.CrewId).ToList(),
			ShiftCount = r.ShiftCount, ChosenSystemCode = r.SystemCode,
			SecondSystemCode = changeovers.FirstOrDefault()?.SystemCode ?? "",
			SecondSystemStartedAt = changeovers.FirstOrDefault()?.StartsAt,
			SystemChangeovers = changeovers,
			ResultStatus = (RaceResultStatus)r.ResultStatus,
			ResultOverallPosition = r.ResultOverallPos, ResultOverallFleet = r.ResultOverallFleet,
			ResultClassPosition = r.ResultClassPos, ResultClassFleet = r.ResultClassFleet,
			RaceReview = r.Review, ResultsLink = r.ResultsLink, NewsLink = r.NewsLink,
			ElapsedMinutes = r.ElapsedMinutes, HelmLog = r.Rest.HelmLog ?? new(),
			PingResults = r.Rest.PingResults ?? new(),
			RaceEntryUrl = r.EntryUrl, RaceDistanceNm = r.DistanceNm,
			WhatsAppGroupLink = r.WhatsAppLink, BoatCallAt = r.BoatCallAt,
			StartPostponementMinutes = r.PostponementMin,
			// Only class starts with a resolved start time are archived.
			ClassStarts = r.ClassStarts.Where(c => c.Resolved.HasValue)
				.Select(c => new ArchivedClassStart { Class = c.Class, StartsAt = c.Resolved!.Value }).ToList(),
			SkipperName = r.Rest.SkipperName ?? "", CrewBossName = r.Rest.CrewBossName ?? "",
			RegattaRaceNumber = Math.Max(1, r.Rest.RegattaRaceNumber),
			ResultRaceCount = Math.Max(0, r.Rest.ResultRaceCount),
		};
	}

	/// <summary>
	/// Rebuilds the watch configuration from a row. Legacy tide settings found
	/// in the remainder are handed to the app settings first.
	/// </summary>
	static WatchSystemConfig ToConfig(Row r)
	{
		// These calls run on every current read, before the config is built, so tide values held
		// in an old remainder reach the app settings whether or not the caller uses the config.
		AppSettings.AdoptLegacyWorldTidesKey(r.Rest.WorldTidesApiKey);
		AppSettings.AdoptLegacyTideRegion(r.Rest.TideRegion);
		AppSettings.AdoptLegacyTidesStation(r.Rest.TidesStationId);
		AppSettings.AdoptLegacyTidesPlace(r.Rest.TidesLatitudeDeg, r.Rest.TidesLongitudeDeg, r.Rest.TidesLocationName);
		AppSettings.AdoptLegacyShowTidesOnChart(r.Rest.ShowTidesOnChart);
		// Rows written before Remainder fields existed read them as zero, so RegattaRaceNumber is
		// clamped to at least 1 and ResultRaceCount to at least 0; for example a stored 0 becomes
		// race number 1.
		var c = new WatchSystemConfig
		{
			RaceId = ParseId(r.Id), RaceName = r.Name,
			RaceDate = r.RaceDate ?? default,
			StartTime = TimeSpan.FromMinutes(r.StartTimeMin), DurationHours = r.DurationHours,
			RaceEndDate = r.RaceEndDate ?? default, RacesPerDay = r.RacesPerDay,
			StartPostponementMinutes = r.PostponementMin,
			BoatCallTime = r.BoatCallMin is { } cm ? TimeSpan.FromMinutes(cm) : null,
			WatchStartTime = r.WatchStartMin is { } wm ? TimeSpan.FromMinutes(wm) : null,
			LastPort = r.FromPort, NextPort = r.ToPort, CourseType = r.CourseType,
			RaceDistanceNm = r.DistanceNm, RaceEntryUrl = r.EntryUrl,
			WhatsAppGroupLink = r.WhatsAppLink, SelectedSystemCode = r.SystemCode,
			RatingListId = r.RatingListId, SkipperId = r.SkipperCrewId,
			CrewBossId = r.CrewBossCrewId, IsDeliverySchedule = r.IsDelivery,
			RaceEndedAt = r.RaceEndedAt,
			ResultStatus = (RaceResultStatus)r.ResultStatus,
			ResultOverallPosition = r.ResultOverallPos, ResultOverallFleet = r.ResultOverallFleet,
			ResultClassPosition = r.ResultClassPos, ResultClassFleet = r.ResultClassFleet,
			ResultFinishTime = r.ResultFinishTime ?? default,
			ResultElapsedMinutes = r.ResultElapsedMin,
			RaceReview = r.Review, ResultsLink = r.ResultsLink, NewsLink = r.NewsLink,
			MinOnWatchHours = r.Cfg.MinOnHours, MaxOnWatchHours = r.Cfg.MaxOnHours,
			MinSleepHours = r.Cfg.MinSleepHours, NightStartHour = r.Cfg.NightStartHour,
			NightEndHour = r.Cfg.NightEndHour, NightWatchShortenHours = r.Cfg.NightShortenHours,
			HandoverLeadMinutes = r.Cfg.HandoverLeadMin, ShowStartRolesOnChart = r.Cfg.ShowStartRoles,
			RollingShifts = r.Cfg.RollingShifts, IncludeStandby = r.Cfg.IncludeStandby,
			ShortenNightWatches = r.Cfg.ShortenNight, TotalCrew = r.Cfg.TotalCrew,
			BoatUtcOffsetMinutes = r.Cfg.BoatUtcOffsetMin,
			MaxHelmMinutes = r.Rest.MaxHelmMinutes,
			LatitudeDeg = r.Rest.LatitudeDeg, LongitudeDeg = r.Rest.LongitudeDeg,
			RaceStartLatitudeDeg = r.Rest.RaceStartLatitudeDeg,
			RaceStartLongitudeDeg = r.Rest.RaceStartLongitudeDeg,
			RaceStartLocationPort = r.Rest.RaceStartLocationPort ?? "",
			ConfigVersion = r.Rest.ConfigVersion,
			RegattaRaceNumber = Math.Max(1, r.Rest.RegattaRaceNumber),
			ResultRaceCount = Math.Max(0, r.Rest.ResultRaceCount),
			// Null-tolerant, since a row written before this field has none in
			// the remainder.
			ClubCode = r.Rest.ClubCode ?? "", ClubName = r.Rest.ClubName ?? "",
			ClubRaceId = r.Rest.ClubRaceId ?? "",
			ClubEntriesSeen = r.Rest.ClubEntriesSeen,
			SickCrewRoleMemory = r.Rest.SickCrewRoleMemory ?? new(),
			ClassStarts = r.ClassStarts.Select(cs => new ClassStart
				{ Class = cs.Class, StartTime = cs.StartMin is { } m ? TimeSpan.FromMinutes(m) : null,
				  ApMinutes = cs.ApMinutes }).ToList(),
			SystemChangeovers = r.Changeovers.Select(ch => new SystemChangeover
				{ SystemCode = ch.SystemCode, StartsAt = ch.StartsAt }).ToList(),
			ChartColumnOrder = r.ChartOrder.ToList(),
		};
		// An unset role set keeps the config's default.
		if (r.Rest.SpecialistRoles is { Count: > 0 })
			c.SpecialistRoles = r.Rest.SpecialistRoles;
		// Unlike SpecialistRoles, a missing custom list becomes an empty list rather than keeping
		// the config's default.
		c.CustomSpecialistRoles = r.Rest.CustomSpecialistRoles ?? new();
		// Groups the flat (role, crew) pairs back into a dictionary. For example (helm, g1),
		// (helm, g2), (nav, g3) becomes helm: [g1, g2] and nav: [g3], with each role's order taken
		// from the seq read order.
		var spec = new Dictionary<string, List<Guid>>();
		foreach (var (role, crewId) in r.Specialists)
			(spec.TryGetValue(role, out var l) ? l : spec[role] = new()).Add(crewId);
		c.RaceSpecialistIds = spec;
		// An empty reminder table keeps the config's default rules rather than clearing them.
		if (r.Reminders.Count > 0)
			c.Reminders = r.Reminders.Select(x => new ReminderRule
				{ Kind = (WatchEventKind)x.Kind, Enabled = x.Enabled,
				  IntervalHours = x.IntervalHours, CustomLabel = x.CustomLabel }).ToList();
		return c;
	}

	// ===== Record -> row =====

	static Row FromUpcoming(UpcomingRace u, int seq) => new()
	{
		Id = u.Id.ToString(), Status = StatusPlanned, Seq = seq,
		Name = u.Name ?? "", CourseType = u.CourseType ?? "",
		RaceDate = u.Date == default ? null : u.Date,
		StartTimeMin = (int)u.StartTime.TotalMinutes,
		DurationHours = u.DurationHours,
		BoatCallMin = u.BoatCallTime is { } c ? (int)c.TotalMinutes : null,
		FromPort = u.FromPort ?? "", ToPort = u.ToPort ?? "",
		DistanceNm = u.RaceDistanceNm,
		EntryUrl = u.RaceEntryUrl ?? "", WhatsAppLink = u.WhatsAppGroupLink ?? "",
		RaceEndDate = u.RaceEndDate == default ? null : u.RaceEndDate,
		RacesPerDay = u.RacesPerDay,
		PickedCrew = u.SelectedCrewIds.Select(id => (id, "")).ToList(),
		RatingListId = u.RatingListId,
		ClassStarts = u.ClassStarts.Select(c => (c.Class ?? "",
			c.StartTime is { } m ? (int?)m.TotalMinutes : null, c.ApMinutes,
			(DateTime?)null)).ToList(),
		Rest =
		{
			SelectedFleetIds = u.SelectedFleetIds.ToList(), HomeRivalIds = u.HomeRivalIds.ToList(),
			ClubCode = u.ClubCode ?? "", ClubName = u.ClubName ?? "",
			ClubRaceId = u.ClubRaceId ?? "",
			ClubEntriesSeen = u.ClubEntriesSeen, ClubDetailsSeen = u.ClubDetailsSeen,
		},
	};

	/// <summary>
	/// Flattens an archive entry into a finished row; the id layout and crew placeholders here are
	/// undone by ToArchive.
	/// </summary>
	static Row FromArchive(RaceArchiveEntry a, int seq)
	{
		// With a race id, the row is keyed by the race. That lets a later current save of the same
		// race meet this row in WriteRow's upsert, where the finished status is kept.
		var hasRace = a.RaceId != Guid.Empty;
		var r = new Row
		{
			Id = (hasRace ? a.RaceId : a.Id).ToString(), Status = StatusFinished,
			Seq = seq, ArchiveRowId = hasRace ? a.Id : null,
			Name = a.Name ?? "", CourseType = a.CourseType ?? "",
			RaceDate = a.StartedAt == default ? null : a.StartedAt.Date,
			StartTimeMin = a.StartedAt == default ? 0 : (int)a.StartedAt.TimeOfDay.TotalMinutes,
			DurationHours = a.DurationHours, PostponementMin = a.StartPostponementMinutes,
			BoatCallAt = a.BoatCallAt,
			BoatCallMin = a.BoatCallAt is { } c ? (int)c.TimeOfDay.TotalMinutes : null,
			FromPort = a.FromPort ?? "", ToPort = a.ToPort ?? "",
			DistanceNm = a.RaceDistanceNm,
			RaceEndDate = a.RaceEndDate == default ? null : a.RaceEndDate,
			RacesPerDay = a.RacesPerDay,
			StartedAt = a.StartedAt == default ? null : a.StartedAt,
			EndedAt = a.EndedAt == default ? null : a.EndedAt,
			ElapsedMinutes = a.ElapsedMinutes,
			ResultStatus = (int)a.ResultStatus,
			ResultOverallPos = a.ResultOverallPosition, ResultOverallFleet = a.ResultOverallFleet,
			ResultClassPos = a.ResultClassPosition, ResultClassFleet = a.ResultClassFleet,
			Review = a.RaceReview ?? "", ResultsLink = a.ResultsLink ?? "", NewsLink = a.NewsLink ?? "",
			EntryUrl = a.RaceEntryUrl ?? "", WhatsAppLink = a.WhatsAppGroupLink ?? "",
			SystemCode = a.ChosenSystemCode ?? "", ShiftCount = a.ShiftCount,
			Changeovers = a.SystemChangeovers.Select(c => (c.SystemCode ?? "", c.StartsAt)).ToList(),
			ClassStarts = a.ClassStarts.Select(c => (c.Class ?? "",
				(int?)null, 0, (DateTime?)c.StartsAt)).ToList(),
		};
		// Crew names and ids are paired by index. Names [A, B, C] with ids [g1, g2] give three
		// rows, and C gets a placeholder id with Sailed false.
		for (var i = 0; i < Math.Max(a.CrewNames.Count, a.CrewIds.Count); i++)
		{
			var id = i < a.CrewIds.Count ? a.CrewIds[i] : Guid.Empty;
			var name = i < a.CrewNames.Count ? a.CrewNames[i] : "";
			var sailed = id != Guid.Empty;
			// The placeholder is needed because race_crew rows are keyed with a crew id; on read
			// these rows keep their name but are left out of CrewIds.
			if (!sailed) id = PlaceholderCrewId(r.Id, i);
			r.SailedCrew.Add((id, name, sailed));
		}
		// These archive-only values go in the remainder because they have no typed column.
		r.Rest.HelmLog = a.HelmLog;
		r.Rest.PingResults = a.PingResults;
		r.Rest.RegattaRaceNumber = Math.Max(1, a.RegattaRaceNumber);
		r.Rest.ResultRaceCount = Math.Max(0, a.ResultRaceCount);
		r.Rest.SkipperName = a.SkipperName ?? "";
		r.Rest.CrewBossName = a.CrewBossName ?? "";
		return r;
	}

	/// <summary>
	/// Flattens the live config into a current row; PickedCrew and SailedCrew stay empty, which
	/// WriteRow relies on when a current save lands on a finished row.
	/// </summary>
	static Row FromConfig(WatchSystemConfig c)
	{
		// StartTimeMin truncates: 90.5 minutes is stored as 90. ElapsedMinutes rounds instead, so
		// 89.6 minutes is stored as 90.
		var row = new Row
		{
			Id = c.RaceId.ToString(), Status = StatusCurrent, Seq = 0,
			Name = c.RaceName ?? "", CourseType = c.CourseType ?? "",
			RaceDate = c.RaceDate == default ? null : c.RaceDate,
			StartTimeMin = (int)c.StartTime.TotalMinutes,
			DurationHours = c.DurationHours, PostponementMin = c.StartPostponementMinutes,
			BoatCallMin = c.BoatCallTime is { } bc ? (int)bc.TotalMinutes : null,
			BoatCallAt = c.EffectiveBoatCall,
			WatchStartMin = c.WatchStartTime is { } w ? (int)w.TotalMinutes : null,
			FromPort = c.LastPort ?? "", ToPort = c.NextPort ?? "",
			DistanceNm = c.RaceDistanceNm,
			RaceEndDate = c.RaceEndDate == default ? null : c.RaceEndDate,
			RacesPerDay = c.RacesPerDay,
			StartedAt = c.HasRaceStart ? c.EffectiveRaceStart : null,
			RaceEndedAt = c.RaceEndedAt, ElapsedMinutes = (int)Math.Round(c.EffectiveElapsed.TotalMinutes),
			ResultStatus = (int)c.ResultStatus,
			ResultOverallPos = c.ResultOverallPosition, ResultOverallFleet = c.ResultOverallFleet,
			ResultClassPos = c.ResultClassPosition, ResultClassFleet = c.ResultClassFleet,
			ResultFinishTime = c.ResultFinishTime == default ? null : c.ResultFinishTime,
			ResultElapsedMin = c.ResultElapsedMinutes,
			Review = c.RaceReview ?? "", ResultsLink = c.ResultsLink ?? "", NewsLink = c.NewsLink ?? "",
			EntryUrl = c.RaceEntryUrl ?? "", WhatsAppLink = c.WhatsAppGroupLink ?? "",
			SkipperCrewId = c.SkipperId, CrewBossCrewId = c.CrewBossId,
			IsDelivery = c.IsDeliverySchedule,
			SystemCode = c.SelectedSystemCode ?? "", RatingListId = c.RatingListId,
			ChartOrder = c.ChartColumnOrder.ToList(),
			ClassStarts = c.ClassStarts.Select(cs => (cs.Class ?? "",
				cs.StartTime is { } m ? (int?)m.TotalMinutes : null, cs.ApMinutes,
				(DateTime?)null)).ToList(),
			Changeovers = c.SystemChangeovers.Select(x => (x.SystemCode ?? "", x.StartsAt)).ToList(),
			Reminders = c.Reminders.Select(x => ((int)x.Kind, x.Enabled, x.IntervalHours, x.CustomLabel ?? "")).ToList(),
			Cfg =
			{
				MinOnHours = c.MinOnWatchHours, MaxOnHours = c.MaxOnWatchHours,
				MinSleepHours = c.MinSleepHours, NightStartHour = c.NightStartHour,
				NightEndHour = c.NightEndHour, NightShortenHours = c.NightWatchShortenHours,
				HandoverLeadMin = c.HandoverLeadMinutes, ShowStartRoles = c.ShowStartRolesOnChart,
				RollingShifts = c.RollingShifts, IncludeStandby = c.IncludeStandby,
				ShortenNight = c.ShortenNightWatches, TotalCrew = c.TotalCrew,
				BoatUtcOffsetMin = c.BoatUtcOffsetMinutes,
			},
			Rest =
			{
				MaxHelmMinutes = c.MaxHelmMinutes,
				LatitudeDeg = c.LatitudeDeg, LongitudeDeg = c.LongitudeDeg,
				RaceStartLatitudeDeg = c.RaceStartLatitudeDeg,
				RaceStartLongitudeDeg = c.RaceStartLongitudeDeg,
				RaceStartLocationPort = c.RaceStartLocationPort ?? "",
				ConfigVersion = c.ConfigVersion,
				RegattaRaceNumber = Math.Max(1, c.RegattaRaceNumber),
				ResultRaceCount = Math.Max(0, c.ResultRaceCount),
				SpecialistRoles = c.SpecialistRoles.ToList(),
				CustomSpecialistRoles = c.CustomSpecialistRoles.ToList(),
				SickCrewRoleMemory = c.SickCrewRoleMemory,
				ClubCode = c.ClubCode ?? "", ClubName = c.ClubName ?? "",
				ClubRaceId = c.ClubRaceId ?? "",
				ClubEntriesSeen = c.ClubEntriesSeen,
			},
		};
		// The inverse of ToConfig's grouping: helm: [g1, g2] becomes (helm, g1) and (helm, g2), in
		// dictionary then list order.
		foreach (var (role, crewId) in c.RaceSpecialistIds)
			foreach (var id in crewId)
				row.Specialists.Add((role, id));
		return row;
	}

	/// <summary>
	/// Derives a stable Guid from the row id and crew position.
	/// </summary>
	static Guid PlaceholderCrewId(string raceId, int index)
	{
		// Sailed names without an id survive a history round trip. The id is
		// derived rather than generated so reading the same row twice agrees.
		var bytes = new byte[16];
		// For a race id written as a 36-character Guid string, "#0" brings the input to 38 bytes.
		var src = System.Text.Encoding.UTF8.GetBytes(raceId + "#" + index);
		// Folds the bytes into 16 by XOR: bytes 0–15, 16–31 and 32–37 each land on positions 0–15
		// in turn, so the same id and index always give the same Guid.
		for (var i = 0; i < src.Length; i++) bytes[i % 16] ^= src[i];
		// The Guid constructor needs exactly 16 bytes, which the folded array always has.
		return new Guid(bytes);
	}

	// ===== Access =====

	static bool WriteAll(string status, List<Row> rows)
	{
		// LocalStore.TryWrite supplies the connection and transaction; WriteAllLocked does the
		// work inside them.
		var ok = LocalStore.TryWrite((conn, tx) => WriteAllLocked(conn, tx, status, rows));
		// A successful write means the rows now hold this run's races.
		if (ok) _filled = true;
		// A failed write leaves _filled as it was.
		return ok;
	}

	static void WriteAllLocked(SqliteConnection conn, SqliteTransaction tx, string status, List<Row> rows)
	{
		// One timestamp is taken per call, so the tombstones and upserts of one write share the
		// same updated_at.
		var now = LocalStore.Stamp();
		// The scope values limit both the tombstone read here and ReadRows, so lists in other
		// scopes are left alone.
		var scopeType = LocalStore.CurrentScopeType;
		var scopeId = LocalStore.CurrentScopeId();
		// Ordinal comparison matches the exact id strings that ReadRows and WriteRow use.
		var keep = new HashSet<string>(rows.Select(r => r.Id), StringComparer.Ordinal);

		// Read first, update after: the ids are collected and the reader is
		// closed before any other command runs on the connection.
		List<string> removed;
		using (var readCmd = conn.CreateCommand())
		{
			readCmd.Transaction = tx;
			readCmd.CommandText =
				"SELECT race_id FROM race_detail\n" +
				"WHERE scope_type=@st AND scope_id=@si AND status=@s AND deleted=0";
			readCmd.Parameters.AddWithValue("@st", scopeType);
			readCmd.Parameters.AddWithValue("@si", scopeId);
			readCmd.Parameters.AddWithValue("@s", status);
			using var reader = readCmd.ExecuteReader();
			removed = new();
			while (reader.Read())
				removed.Add(reader.GetString(0));
		}
		// An empty rows list tombstones every live row of this status in the scope.
		foreach (var id in removed)
		{
			// The tombstone update matches on race_id alone; the ids come from the scoped read
			// above.
			if (!keep.Contains(id))
				// A tombstone, not a DELETE — see LocalStore's header.
				Exec(conn, tx, "UPDATE race_detail SET deleted=1, updated_at=@t WHERE race_id=@id",
					("@t", now), ("@id", id));
		}

		// Each upsert sets deleted back to 0, so a race that was tombstoned and is written again
		// comes back.
		foreach (var r in rows)
			WriteRow(conn, tx, r, scopeType, scopeId, now);
	}

	static void WriteRow(SqliteConnection conn, SqliteTransaction tx, Row r, string scopeType, string scopeId, string now)
	{
		// Upserts the race_detail row first; the config and child writes below key on the same
		// race_id. The remainder is serialized as JSON here, and the guard reads ResultRaceCount
		// out of it by that property name.
		Exec(conn, tx, @"INSERT INTO race_detail(
  race_id, scope_type, scope_id, status, seq, name, course_type, race_date,
  start_time_min, duration_hours, postponement_min, boat_call_min, boat_call_at,
  watch_start_min, from_port, to_port, distance_nm, race_end_date, races_per_day,
  started_at, ended_at, race_ended_at, elapsed_minutes,
  result_status, result_overall_pos, result_overall_fleet, result_class_pos,
  result_class_fleet, result_finish_time, result_elapsed_min,
  review, results_link, news_link, entry_url, whatsapp_link,
  skipper_crew_id, crew_boss_crew_id, is_delivery, system_code, rating_list_id,
  shift_count, archive_row_id, remainder_json, updated_at, source, deleted)
VALUES(@id, @st, @si, @status, @seq, @name, @course, @date,
  @startMin, @dur, @ap, @callMin, @callAt,
  @watchMin, @from, @to, @dist, @endDate, @perDay,
  @startedAt, @endedAt, @raceEndedAt, @elapsed,
  @resStatus, @resOPos, @resOFleet, @resCPos,
  @resCFleet, @resFinish, @resElapsed,
  @review, @resultsLink, @newsLink, @entryUrl, @whatsapp,
  @skipper, @boss, @delivery, @sysCode, @ratingList,
  @shifts, @archiveRow, @rest, @t, 'me', 0)
ON CONFLICT(race_id) DO UPDATE SET
  scope_type=excluded.scope_type, scope_id=excluded.scope_id,
  -- A FINISHED RACE IS NEVER PULLED BACK TO CURRENT, and this guard is load
  -- bearing rather than defensive. EndRaceNow archives the race and THEN saves
  -- the config, which still carries the same RaceId — so without this the save
  -- straight after archiving would flip the row from 'finished' to 'current'
  -- and the race would drop off the calendar's PAST section. Same for editing
  -- a result after ending the race. Every other transition is allowed through,
  -- archiving included: only current-over-finished is refused, so the column
  -- edits in that save still land on the finished row (the archive-only
  -- columns keep their finished values), which is what makes
  -- ""end the race, then fix the result"" work.
  status=CASE WHEN race_detail.status='finished' AND excluded.status='current'
              THEN 'finished' ELSE excluded.status END,
  seq=excluded.seq, name=excluded.name, course_type=excluded.course_type,
  race_date=excluded.race_date, start_time_min=excluded.start_time_min,
  duration_hours=excluded.duration_hours, postponement_min=excluded.postponement_min,
  boat_call_min=excluded.boat_call_min, boat_call_at=excluded.boat_call_at,
  watch_start_min=excluded.watch_start_min, from_port=excluded.from_port,
  to_port=excluded.to_port, distance_nm=excluded.distance_nm,
  race_end_date=excluded.race_end_date, races_per_day=excluded.races_per_day,
  started_at=excluded.started_at,
  ended_at=CASE WHEN race_detail.status='finished' AND excluded.status='current'
              THEN race_detail.ended_at ELSE excluded.ended_at END,
  race_ended_at=excluded.race_ended_at, elapsed_minutes=excluded.elapsed_minutes,
  result_status=excluded.result_status, result_overall_pos=excluded.result_overall_pos,
  result_overall_fleet=excluded.result_overall_fleet,
  result_class_pos=excluded.result_class_pos, result_class_fleet=excluded.result_class_fleet,
  result_finish_time=excluded.result_finish_time, result_elapsed_min=excluded.result_elapsed_min,
  review=excluded.review, results_link=excluded.results_link, news_link=excluded.news_link,
  entry_url=excluded.entry_url, whatsapp_link=excluded.whatsapp_link,
  skipper_crew_id=excluded.skipper_crew_id, crew_boss_crew_id=excluded.crew_boss_crew_id,
  is_delivery=excluded.is_delivery, system_code=excluded.system_code,
  rating_list_id=excluded.rating_list_id,
  shift_count=CASE WHEN race_detail.status='finished' AND excluded.status='current'
              THEN race_detail.shift_count ELSE excluded.shift_count END,
  archive_row_id=CASE WHEN race_detail.status='finished' AND excluded.status='current'
              THEN race_detail.archive_row_id ELSE excluded.archive_row_id END,
  -- the remainder keeps the archive's helm log and pings; only the result's race count lands
  remainder_json=CASE WHEN race_detail.status='finished' AND excluded.status='current'
              THEN json_set(race_detail.remainder_json, '$.ResultRaceCount',
                json_extract(excluded.remainder_json, '$.ResultRaceCount'))
              ELSE excluded.remainder_json END,
  updated_at=excluded.updated_at, source='me', deleted=0",
			("@id", r.Id), ("@st", scopeType), ("@si", scopeId), ("@status", r.Status),
			("@seq", r.Seq), ("@name", r.Name), ("@course", r.CourseType),
			("@date", Iso(r.RaceDate)), ("@startMin", r.StartTimeMin),
			("@dur", r.DurationHours), ("@ap", r.PostponementMin),
			("@callMin", Box(r.BoatCallMin)), ("@callAt", Iso(r.BoatCallAt)),
			("@watchMin", Box(r.WatchStartMin)), ("@from", r.FromPort), ("@to", r.ToPort),
			("@dist", r.DistanceNm), ("@endDate", Iso(r.RaceEndDate)), ("@perDay", r.RacesPerDay),
			("@startedAt", Iso(r.StartedAt)), ("@endedAt", Iso(r.EndedAt)),
			("@raceEndedAt", Iso(r.RaceEndedAt)), ("@elapsed", r.ElapsedMinutes),
			("@resStatus", r.ResultStatus),
			("@resOPos", r.ResultOverallPos), ("@resOFleet", r.ResultOverallFleet),
			("@resCPos", r.ResultClassPos), ("@resCFleet", r.ResultClassFleet),
			("@resFinish", Iso(r.ResultFinishTime)), ("@resElapsed", r.ResultElapsedMin),
			("@review", r.Review), ("@resultsLink", r.ResultsLink), ("@newsLink", r.NewsLink),
			("@entryUrl", r.EntryUrl), ("@whatsapp", r.WhatsAppLink),
			("@skipper", Box(r.SkipperCrewId?.ToString())), ("@boss", Box(r.CrewBossCrewId?.ToString())),
			("@delivery", r.IsDelivery ? 1 : 0),
			("@sysCode", r.SystemCode), ("@ratingList", Box(r.RatingListId?.ToString())),
			("@shifts", r.ShiftCount), ("@archiveRow", Box(r.ArchiveRowId?.ToString())),
			("@rest", System.Text.Json.JsonSerializer.Serialize(r.Rest)), ("@t", now));

		// A current save that landed on a finished row keeps the archive's crew and class starts.
		var keepArchive = r.Status == StatusCurrent && IsFinished(conn, tx, r.Id);

		// Every status writes a config row; planned and finished rows carry the WatchCfg defaults,
		// because FromUpcoming and FromArchive leave Cfg untouched.
		Exec(conn, tx, @"INSERT INTO race_watch_config(
  race_id, min_on_hours, max_on_hours, min_sleep_hours, night_start_hour,
  night_end_hour, night_shorten_hours, handover_lead_min, show_start_roles,
  rolling_shifts, include_standby, shorten_night, total_crew,
  boat_utc_offset_min, updated_at)
VALUES(@id, @minOn, @maxOn, @sleep, @nStart, @nEnd, @nShort, @lead, @roles,
  @rolling, @standby, @shorten, @crew, @utc, @t)
ON CONFLICT(race_id) DO UPDATE SET
  min_on_hours=excluded.min_on_hours, max_on_hours=excluded.max_on_hours,
  min_sleep_hours=excluded.min_sleep_hours, night_start_hour=excluded.night_start_hour,
  night_end_hour=excluded.night_end_hour, night_shorten_hours=excluded.night_shorten_hours,
  handover_lead_min=excluded.handover_lead_min, show_start_roles=excluded.show_start_roles,
  rolling_shifts=excluded.rolling_shifts, include_standby=excluded.include_standby,
  shorten_night=excluded.shorten_night, total_crew=excluded.total_crew,
  boat_utc_offset_min=excluded.boat_utc_offset_min, updated_at=excluded.updated_at",
			("@id", r.Id), ("@minOn", r.Cfg.MinOnHours), ("@maxOn", r.Cfg.MaxOnHours),
			("@sleep", r.Cfg.MinSleepHours), ("@nStart", r.Cfg.NightStartHour),
			("@nEnd", r.Cfg.NightEndHour), ("@nShort", r.Cfg.NightShortenHours),
			("@lead", r.Cfg.HandoverLeadMin), ("@roles", r.Cfg.ShowStartRoles ? 1 : 0),
			("@rolling", r.Cfg.RollingShifts ? 1 : 0), ("@standby", r.Cfg.IncludeStandby ? 1 : 0),
			("@shorten", r.Cfg.ShortenNight ? 1 : 0), ("@crew", r.Cfg.TotalCrew),
			("@utc", Box(r.Cfg.BoatUtcOffsetMin)), ("@t", now));

		// Children are replaced wholesale rather than diffed: they are small and
		// the row is the unit that is written.
		foreach (var table in new[] { "race_crew", "class_start", "system_changeover",
			"race_specialist", "race_chart_column", "race_reminder" })
			if (!keepArchive || (table != "race_crew" && table != "class_start"))
				Exec(conn, tx, $"DELETE FROM {table} WHERE race_id=@id", ("@id", r.Id));

		// Picked crew gets its own seq run from 0; WriteCrew numbers each call separately.
		WriteCrew(conn, tx, r.Id, r.PickedCrew.Select(c => (c.CrewId, c.Name, KindPicked)).ToList());
		// A current save writes nothing here, because FromConfig fills neither crew list, so an
		// archive's crew, kept by the skipped delete, stays as it was.
		WriteCrew(conn, tx, r.Id, r.SailedCrew.Select(c => (c.CrewId, c.Name, c.Sailed ? KindSailed : KindSailedName)).ToList());

		// The !keepArchive test skips every insert, so the finished row's class starts, which were
		// not deleted, stay as they were.
		for (var i = 0; !keepArchive && i < r.ClassStarts.Count; i++)
		{
			var c = r.ClassStarts[i];
			Exec(conn, tx, @"INSERT INTO class_start(race_id, seq, class, start_min, ap_minutes, resolved_at)
VALUES(@id, @seq, @class, @start, @ap, @res)",
				("@id", r.Id), ("@seq", i), ("@class", c.Class), ("@start", Box(c.StartMin)),
				("@ap", c.ApMinutes), ("@res", Iso(c.Resolved)));
		}

		// Changeovers are always replaced, even on a finished row, so a result edit after ending a
		// race also updates them.
		for (var i = 0; i < r.Changeovers.Count; i++)
		{
			var c = r.Changeovers[i];
			Exec(conn, tx, "INSERT INTO system_changeover(race_id, seq, system_code, starts_at)\nVALUES(@id, @seq, @code, @at)",
				("@id", r.Id), ("@seq", i), ("@code", c.SystemCode), ("@at", Iso(c.StartsAt)));
		}

		// seq is the position in the flattened list, which ToConfig reads back in that order to
		// rebuild each role's crew order.
		for (var i = 0; i < r.Specialists.Count; i++)
		{
			var s = r.Specialists[i];
			Exec(conn, tx, @"INSERT OR REPLACE INTO race_specialist(race_id, role, crew_id, seq)
VALUES(@id, @role, @crew, @seq)",
				("@id", r.Id), ("@role", s.Role), ("@crew", s.CrewId.ToString()), ("@seq", i));
		}

		// position is the column index; ReadRows orders by it to rebuild ChartColumnOrder.
		for (var i = 0; i < r.ChartOrder.Count; i++)
			Exec(conn, tx, @"INSERT OR REPLACE INTO race_chart_column(race_id, crew_id, position)
VALUES(@id, @crew, @pos)",
				("@id", r.Id), ("@crew", r.ChartOrder[i].ToString()), ("@pos", i));

		// A rule's enabled state, interval AND label are skipper choices, so
		// they belong in the row.
		for (var i = 0; i < r.Reminders.Count; i++)
		{
			// Kind is stored as the int of WatchEventKind, so changing that enum's values changes
			// what existing rows mean.
			var x = r.Reminders[i];
			Exec(conn, tx, @"INSERT INTO race_reminder(race_id, seq, kind, enabled, interval_hours, custom_label)
VALUES(@id, @seq, @kind, @on, @hours, @label)",
				("@id", r.Id), ("@seq", i), ("@kind", x.Kind), ("@on", x.Enabled ? 1 : 0),
				("@hours", x.IntervalHours), ("@label", x.CustomLabel));
		}
	}

	/// <summary>
	/// Matches on race_id alone, without scope or deleted; a missing row yields null from
	/// ExecuteScalar and so false.
	/// </summary>
	static bool IsFinished(SqliteConnection conn, SqliteTransaction tx, string raceId)
	{
		using var cmd = conn.CreateCommand();
		cmd.Transaction = tx;
		cmd.CommandText = "SELECT status FROM race_detail WHERE race_id=@id";
		cmd.Parameters.AddWithValue("@id", raceId);
		return cmd.ExecuteScalar() as string == StatusFinished;
	}

	/// <summary>
	/// INSERT OR REPLACE with seq restarting at 0 per call; ReadRows splits the rows by kind again,
	/// so each kind keeps its own order.
	/// </summary>
	static void WriteCrew(SqliteConnection conn, SqliteTransaction tx, string raceId,
		List<(Guid CrewId, string Name, string Kind)> crew)
	{
		for (var i = 0; i < crew.Count; i++)
			Exec(conn, tx, @"INSERT OR REPLACE INTO race_crew(race_id, crew_id, kind, name, seq)
VALUES(@id, @crew, @kind, @name, @seq)",
				("@id", raceId), ("@crew", crew[i].CrewId.ToString()), ("@kind", crew[i].Kind),
				("@name", crew[i].Name ?? ""), ("@seq", i));
	}

	/// <summary>
	/// Reads in two passes: the detail and config rows first, then one query per child table,
	/// filling the Rows through byId.
	/// </summary>
	static List<Row> ReadRows(SqliteConnection conn, string status)
	{
		var list = new List<Row>();
		// Lets each child row find its parent in constant time; a child whose race_id is missing
		// is skipped.
		var byId = new Dictionary<string, Row>(StringComparer.Ordinal);

		using var cmd = conn.CreateCommand();
		cmd.CommandText = @"SELECT
  d.race_id, d.status, d.seq, d.name, d.course_type, d.race_date,
  d.start_time_min, d.duration_hours, d.postponement_min, d.boat_call_min, d.boat_call_at,
  d.watch_start_min, d.from_port, d.to_port, d.distance_nm, d.race_end_date, d.races_per_day,
  d.started_at, d.ended_at, d.race_ended_at, d.elapsed_minutes,
  d.result_status, d.result_overall_pos, d.result_overall_fleet, d.result_class_pos,
  d.result_class_fleet, d.result_finish_time, d.result_elapsed_min,
  d.review, d.results_link, d.news_link, d.entry_url, d.whatsapp_link,
  d.skipper_crew_id, d.crew_boss_crew_id, d.is_delivery, d.system_code, d.rating_list_id,
  d.shift_count, d.archive_row_id, d.remainder_json,
  c.min_on_hours, c.max_on_hours, c.min_sleep_hours, c.night_start_hour,
  c.night_end_hour, c.night_shorten_hours, c.handover_lead_min, c.show_start_roles,
  c.rolling_shifts, c.include_standby, c.shorten_night, c.total_crew, c.boat_utc_offset_min
FROM race_detail d LEFT JOIN race_watch_config c ON c.race_id = d.race_id
WHERE d.scope_type=@st AND d.scope_id=@si AND d.status=@s AND d.deleted=0
ORDER BY d.seq";
		// Scope and status filter the rows here, and ReadChildren repeats the same filter on each
		// child query.
		cmd.Parameters.AddWithValue("@st", LocalStore.CurrentScopeType);
		cmd.Parameters.AddWithValue("@si", LocalStore.CurrentScopeId());
		cmd.Parameters.AddWithValue("@s", status);
		using (var reader = cmd.ExecuteReader())
		{
			while (reader.Read())
			{
				// Column ordinals follow the SELECT list above, so adding a column means shifting
				// every later ordinal.
				var r = new Row
				{
					Id = reader.GetString(0), Status = reader.GetString(1), Seq = (int)reader.GetInt64(2),
					Name = reader.GetString(3), CourseType = reader.GetString(4),
					RaceDate = Date(reader, 5), StartTimeMin = (int)reader.GetInt64(6),
					DurationHours = (int)reader.GetInt64(7), PostponementMin = (int)reader.GetInt64(8),
					BoatCallMin = NullableInt(reader, 9), BoatCallAt = Date(reader, 10),
					WatchStartMin = NullableInt(reader, 11),
					FromPort = reader.GetString(12), ToPort = reader.GetString(13),
					DistanceNm = reader.GetDouble(14), RaceEndDate = Date(reader, 15),
					RacesPerDay = (int)reader.GetInt64(16),
					StartedAt = Date(reader, 17), EndedAt = Date(reader, 18),
					RaceEndedAt = Date(reader, 19), ElapsedMinutes = (int)reader.GetInt64(20),
					ResultStatus = (int)reader.GetInt64(21),
					ResultOverallPos = (int)reader.GetInt64(22), ResultOverallFleet = (int)reader.GetInt64(23),
					ResultClassPos = (int)reader.GetInt64(24), ResultClassFleet = (int)reader.GetInt64(25),
					ResultFinishTime = Date(reader, 26), ResultElapsedMin = (int)reader.GetInt64(27),
					Review = reader.GetString(28), ResultsLink = reader.GetString(29), NewsLink = reader.GetString(30),
					EntryUrl = reader.GetString(31), WhatsAppLink = reader.GetString(32),
					SkipperCrewId = NullableGuid(reader, 33), CrewBossCrewId = NullableGuid(reader, 34),
					IsDelivery = reader.GetInt64(35) != 0,
					SystemCode = reader.GetString(36), RatingListId = NullableGuid(reader, 37),
					ShiftCount = (int)reader.GetInt64(38),
					ArchiveRowId = NullableGuid(reader, 39),
					Rest = ReadRemainder(reader.GetString(40)),
				};
				// A null min_on_hours is taken to mean the LEFT JOIN found no config row, and the
				// Row keeps its WatchCfg defaults.
				if (!reader.IsDBNull(41))
					r.Cfg = new WatchCfg
					{
						MinOnHours = (int)reader.GetInt64(41), MaxOnHours = (int)reader.GetInt64(42),
						MinSleepHours = (int)reader.GetInt64(43), NightStartHour = (int)reader.GetInt64(44),
						NightEndHour = (int)reader.GetInt64(45), NightShortenHours = (int)reader.GetInt64(46),
						HandoverLeadMin = (int)reader.GetInt64(47), ShowStartRoles = reader.GetInt64(48) != 0,
						RollingShifts = reader.GetInt64(49) != 0, IncludeStandby = reader.GetInt64(50) != 0,
						ShortenNight = reader.GetInt64(51) != 0, TotalCrew = (int)reader.GetInt64(52),
						BoatUtcOffsetMin = NullableInt(reader, 53),
					};
				// list keeps the seq order of the query; byId only serves the child lookups.
				list.Add(r);
				byId[r.Id] = r;
			}
		}
		// With no parent rows there is nothing to attach children to, so the six child queries are
		// skipped.
		if (list.Count == 0) return list;

		// Children are read in a second pass, one query per child kind, and
		// JOINed through race_detail so only children of the rows read above
		// are picked up.
		ReadChildren(conn, status, @"SELECT r.race_id, r.crew_id, r.kind, r.name FROM race_crew r
JOIN race_detail d ON d.race_id=r.race_id
WHERE d.scope_type=@st AND d.scope_id=@si AND d.status=@s AND d.deleted=0
ORDER BY r.seq", reader =>
		{
			// The JOIN uses the same filters, so a miss here would only come from a row that
			// changed between the passes.
			if (!byId.TryGetValue(reader.GetString(0), out var r)) return;
			// An unparseable crew id becomes Guid.Empty but the entry is kept, so its name still
			// survives.
			var crewId = Guid.TryParse(reader.GetString(1), out var g) ? g : Guid.Empty;
			var kind = reader.GetString(2);
			var name = reader.GetString(3);
			// Any kind other than picked goes to SailedCrew, and only the sailed kind sets Sailed
			// to true.
			if (kind == KindPicked) r.PickedCrew.Add((crewId, name));
			else r.SailedCrew.Add((crewId, name, kind == KindSailed));
		});
		ReadChildren(conn, status, @"SELECT c.race_id, c.class, c.start_min, c.ap_minutes, c.resolved_at
FROM class_start c JOIN race_detail d ON d.race_id=c.race_id
WHERE d.scope_type=@st AND d.scope_id=@si AND d.status=@s AND d.deleted=0
ORDER BY c.seq", reader =>
		{
			// A null start_min stays null, which ToUpcoming and ToConfig turn into a ClassStart
			// without a start time.
			if (byId.TryGetValue(reader.GetString(0), out var r))
				r.ClassStarts.Add((reader.GetString(1), NullableInt(reader, 2),
					(int)reader.GetInt64(3), Date(reader, 4)));
		});
		ReadChildren(conn, status, @"SELECT s.race_id, s.system_code, s.starts_at
FROM system_changeover s JOIN race_detail d ON d.race_id=s.race_id
WHERE d.scope_type=@st AND d.scope_id=@si AND d.status=@s AND d.deleted=0
ORDER BY s.seq", reader =>
		{
			// starts_at may be null or unparseable, and then reads as null.
			if (byId.TryGetValue(reader.GetString(0), out var r))
				r.Changeovers.Add((reader.GetString(1), Date(reader, 2)));
		});
		ReadChildren(conn, status, @"SELECT p.race_id, p.role, p.crew_id
FROM race_specialist p JOIN race_detail d ON d.race_id=p.race_id
WHERE d.scope_type=@st AND d.scope_id=@si AND d.status=@s AND d.deleted=0
ORDER BY p.seq", reader =>
		{
			// Unlike crew rows, a specialist or chart entry with an unparseable crew id is dropped
			// entirely.
			if (byId.TryGetValue(reader.GetString(0), out var r) &&
			    Guid.TryParse(reader.GetString(2), out var id))
				r.Specialists.Add((reader.GetString(1), id));
		});
		ReadChildren(conn, status, @"SELECT k.race_id, k.crew_id
FROM race_chart_column k JOIN race_detail d ON d.race_id=k.race_id
WHERE d.scope_type=@st AND d.scope_id=@si AND d.status=@s AND d.deleted=0
ORDER BY k.position", reader =>
		{
			// Rows come in position order, so ChartOrder is rebuilt in column order.
			if (byId.TryGetValue(reader.GetString(0), out var r) &&
			    Guid.TryParse(reader.GetString(1), out var id))
				r.ChartOrder.Add(id);
		});
		ReadChildren(conn, status, @"SELECT m.race_id, m.kind, m.enabled, m.interval_hours, m.custom_label
FROM race_reminder m JOIN race_detail d ON d.race_id=m.race_id
WHERE d.scope_type=@st AND d.scope_id=@si AND d.status=@s AND d.deleted=0
ORDER BY m.seq", reader =>
		{
			// The label is read as a plain string; WriteRow always stores one, since FromConfig
			// turns null into "".
			if (byId.TryGetValue(reader.GetString(0), out var r))
				r.Reminders.Add((
					(int)reader.GetInt64(1),
					reader.GetInt64(2) != 0, (int)reader.GetInt64(3), reader.GetString(4)));
		});
		return list;
	}

	static void ReadChildren(SqliteConnection conn, string status, string sql, Action<SqliteDataReader> onRow)
	{
		using var cmd = conn.CreateCommand();
		cmd.CommandText = sql;
		cmd.Parameters.AddWithValue("@st", LocalStore.CurrentScopeType);
		cmd.Parameters.AddWithValue("@si", LocalStore.CurrentScopeId());
		cmd.Parameters.AddWithValue("@s", status);
		using var reader = cmd.ExecuteReader();
		while (reader.Read()) onRow(reader);
	}

	/// <summary>
	/// Turns the remainder JSON back into a Remainder; the fields it does not hold keep their
	/// defaults.
	/// </summary>
	static Remainder ReadRemainder(string json)
	{
		// A JSON null or malformed text gives an empty Remainder, so a damaged remainder loses
		// only the values held in it, not the row.
		try { return System.Text.Json.JsonSerializer.Deserialize<Remainder>(json) ?? new Remainder(); }
		catch (System.Text.Json.JsonException) { return new Remainder(); }
	}

	// ===== Values =====

	static object Iso(DateTime? value)
	{
		// Null dates are stored as SQL NULL, which Date maps back to null.
		if (value is not { } d) return DBNull.Value;
		// The round-trip "O" format keeps the DateTime Kind and full precision, which Date
		// restores with RoundtripKind.
		return d.ToString("O", CultureInfo.InvariantCulture);
	}

	static object Box(int? value)
	{
		// Lets optional ints such as BoatCallMin reach the column as SQL NULL instead of a number.
		if (value is not { } v) return DBNull.Value;
		return v;
	}

	static object Box(string? value)
	{
		// Used for optional Guids passed as strings, such as skipper and rating list ids.
		if (value == null) return DBNull.Value;
		return value;
	}

	static DateTime? Date(SqliteDataReader reader, int ordinal)
	{
		// Both SQL NULL and text that does not parse as a date come back as null.
		if (reader.IsDBNull(ordinal)) return null;
		// Invariant culture with RoundtripKind matches Iso's output, so a stored value reads back
		// with its original Kind.
		return DateTime.TryParse(reader.GetString(ordinal), CultureInfo.InvariantCulture,
			DateTimeStyles.RoundtripKind, out var d) ? d : null;
	}

	/// <summary>
	/// The reader yields 64-bit integers, which are narrowed to int here.
	/// </summary>
	static int? NullableInt(SqliteDataReader reader, int ordinal) =>
		reader.IsDBNull(ordinal) ? null : (int)reader.GetInt64(ordinal);

	/// <summary>
	/// An unparseable id reads the same as a missing one.
	/// </summary>
	static Guid? NullableGuid(SqliteDataReader reader, int ordinal) =>
		!reader.IsDBNull(ordinal) && Guid.TryParse(reader.GetString(ordinal), out var g) ? g : null;

	/// <summary>
	/// Every statement joins the caller's transaction, so one WriteAll commits or rolls back as a
	/// unit.
	/// </summary>
	static void Exec(SqliteConnection conn, SqliteTransaction tx, string sql, params (string Name, object? Value)[] args)
	{
		using var cmd = conn.CreateCommand();
		cmd.Transaction = tx;
		cmd.CommandText = sql;
		foreach (var (name, value) in args)
			cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
		cmd.ExecuteNonQuery();
	}

	/// <summary>
	/// Carries the fields without a typed column as JSON. Its property names are the JSON keys, and
	/// WriteRow's SQL extracts $.ResultRaceCount by name, so that property must not be renamed.
	/// Absent keys deserialize to null or zero, which the readers handle with ?? and Math.Max.
	/// </summary>
	sealed class Remainder
	{
		public int MaxHelmMinutes { get; set; }
		public string? TidesStationId { get; set; }
		public string? WorldTidesApiKey { get; set; }
		/// <summary>
		/// Nullable, like the other tide fields, so a row without tide values hands null to the
		/// AdoptLegacy calls.
		/// </summary>
		public TideRegion? TideRegion { get; set; }
		public double? TidesLatitudeDeg { get; set; }
		public double? TidesLongitudeDeg { get; set; }
		public string? TidesLocationName { get; set; }
		public bool? ShowTidesOnChart { get; set; }
		public double LatitudeDeg { get; set; }
		public double LongitudeDeg { get; set; }
		/// <summary>
		/// Written only for finished rows; when a current save lands on a finished row, the guard
		/// keeps the finished row's remainder.
		/// </summary>
		public List<HelmStint>? HelmLog { get; set; }
		public List<ArchivedPingBlock>? PingResults { get; set; }
		public int ConfigVersion { get; set; }
		/// <summary>
		/// Zero when absent; every reader and writer clamps it to at least 1.
		/// </summary>
		public int RegattaRaceNumber { get; set; }
		public int ResultRaceCount { get; set; }
		public List<string>? SpecialistRoles { get; set; }
		public List<string>? CustomSpecialistRoles { get; set; }
		public Dictionary<string, List<string>>? SickCrewRoleMemory { get; set; }
		public double RaceStartLatitudeDeg { get; set; }
		public double RaceStartLongitudeDeg { get; set; }
		public string? RaceStartLocationPort { get; set; }
		public string? SkipperName { get; set; }
		public string? CrewBossName { get; set; }
		public List<Guid>? SelectedFleetIds { get; set; }
		public List<Guid>? HomeRivalIds { get; set; }

		/// <summary>The race row's club binding — null on rows written before it.</summary>
		public string? ClubCode { get; set; }
		/// <inheritdoc cref="ClubCode"/>
		public string? ClubName { get; set; }
		/// <inheritdoc cref="ClubCode"/>
		public string? ClubRaceId { get; set; }
		/// <inheritdoc cref="ClubCode"/>
		public List<string>? ClubEntriesSeen { get; set; }
		/// <inheritdoc cref="ClubCode"/>
		public string? ClubDetailsSeen { get; set; }
	}

	/// <summary>
	/// An in-memory image of one race_detail row together with its config row and child rows, used
	/// as the meeting point of the From* and To* methods.
	/// </summary>
	sealed class Row
	{
		public string Id = "", Status = "", Name = "", CourseType = "";
		public int Seq;
		public DateTime? RaceDate;
		public int StartTimeMin, DurationHours, PostponementMin;
		public int? BoatCallMin;
		public DateTime? BoatCallAt;
		public int? WatchStartMin;
		public string FromPort = "", ToPort = "";
		public double DistanceNm;
		public DateTime? RaceEndDate;
		public int RacesPerDay;
		public DateTime? StartedAt, EndedAt, RaceEndedAt;
		public int ElapsedMinutes;
		public int ResultStatus, ResultOverallPos, ResultOverallFleet, ResultClassPos, ResultClassFleet;
		public DateTime? ResultFinishTime;
		public int ResultElapsedMin;
		public string Review = "", ResultsLink = "", NewsLink = "", EntryUrl = "", WhatsAppLink = "";
		public Guid? SkipperCrewId, CrewBossCrewId;
		public bool IsDelivery;
		public string SystemCode = "";
		public Guid? RatingListId;
		public int ShiftCount;
		public Guid? ArchiveRowId;
		/// <summary>
		/// Created up front so the Rest = { ... } initializers in the From* methods fill this
		/// instance rather than replacing it.
		/// </summary>
		public Remainder Rest = new();
		/// <summary>
		/// Also pre-built, so FromConfig's Cfg = { ... } fills it and the other From* methods leave
		/// the defaults in place.
		/// </summary>
		public WatchCfg Cfg = new();

		/// <summary>
		/// Each tuple list maps to a child table: PickedCrew and SailedCrew to race_crew by kind,
		/// then class_start, system_changeover, race_specialist, race_chart_column and
		/// race_reminder.
		/// </summary>
		public List<(Guid CrewId, string Name)> PickedCrew = new();
		public List<(Guid CrewId, string Name, bool Sailed)> SailedCrew = new();
		public List<(string Class, int? StartMin, int ApMinutes, DateTime? Resolved)> ClassStarts = new();
		public List<(string SystemCode, DateTime? StartsAt)> Changeovers = new();
		public List<(string Role, Guid CrewId)> Specialists = new();
		public List<Guid> ChartOrder = new();
		public List<(int Kind, bool Enabled, int IntervalHours, string CustomLabel)> Reminders = new();
	}

	// The watch settings default to non-zero values when a race has no
	// config row.
	sealed class WatchCfg
	{
		/// <summary>
		/// These values are what a race reads back when its row has no config row, and what planned
		/// and finished rows write.
		/// </summary>
		public int MinOnHours = 3, MaxOnHours = 4, MinSleepHours = 9;
		/// <summary>
		/// The night window wraps midnight, from hour 18 to hour 6 the next morning.
		/// </summary>
		public int NightStartHour = 18, NightEndHour = 6, NightShortenHours = 1;
		public int HandoverLeadMin = 12;
		/// <summary>
		/// Only ShowStartRoles defaults to true; the other flags default to false.
		/// </summary>
		public bool ShowStartRoles = true, RollingShifts, IncludeStandby, ShortenNight;
		public int TotalCrew;
		/// <summary>
		/// Nullable, so a missing offset is stored as SQL NULL instead of zero.
		/// </summary>
		public int? BoatUtcOffsetMin;
	}
}
