using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;

namespace SyneVan;

/// <summary>
/// On-device SQLite database — the single place that reads and writes local records.
///
/// Records are kept as JSON rows in the generic <c>records</c> table, scoped to the active boat
/// or to the person. <c>person</c>, <c>boat</c>, <c>race</c>, <c>membership</c>, <c>entry</c> and
/// <c>participation</c> are filled by <see cref="SyncSpine"/> from those records so a query can
/// JOIN them. Every handle is serialised behind the same <see cref="Gate"/>.
///
/// Table list:
///   - Generic record store (raw rows):  records
///   - Slice 0: person, boat, club, race, membership, entry, participation
///   - Slice 1: race_detail (one status + seq: planned / current / finished),
///              race_watch_config, race_crew, class_start, system_changeover,
///              race_specialist, race_chart_column, race_reminder
///   - Boat:     boat_detail (single active row, owned by BoatStore)
///
/// FAILURE HANDLING: EnsureData() never throws to callers; on a failure the store latches off,
/// every Try* call returns false and the caller keeps its own route. A reconcile pass is
/// requested for the next open.
///
/// MIGRATION: the database is filled from the JSON files ONCE — the first time it opens (or
/// again after a failed open). Every write replaces one kind's rows wholesale in a transaction
/// (changed and new rows get their list position as seq; rows whose JSON is unchanged keep
/// theirs; missing rows are tombstoned).
/// </summary>
internal static class LocalStore
{
    private const string DbFileName = "synevan.db";

    /// <summary>Scope type for rows that belong to a boat.</summary>
    private const string ScopeTypeBoat = "boat";

    /// <summary>Scope id used for boat rows while no boat is selected.</summary>
    private const string LocalScopeId = "local";

    /// <summary>Scope type for rows that belong to the person (scope id = the person's guid).</summary>
    private const string ScopeTypePerson = "person";

    /// <summary>Row id of a singleton kind.</summary>
    internal const string SingletonId = "singleton";

    /// <summary>Meta key recording that the JSON files have been imported into the database.</summary>
    private const string MigratedMetaKey = "migrated_from_json";

    /// <summary>Meta key recording that the race tables have been filled by RaceStore.</summary>
    private const string RaceFilledMetaKey = "race_tables_filled";

    private const string ReconcileKey = "LocalStoreReconcile";

    // ---- single connection, WAL ----

    /// <summary>
    /// Single serialisation point for the whole store. Every read and every write — and every
    /// caller that runs SQL of its own (BoatStore, RaceStore, …) — must hold it.
    /// </summary>
    /// <remarks>
    /// WHY ONE LOCK. The database is a single SQLite connection in WAL mode, and every read() and
    /// write() runs on whichever thread the work was queued on (sync, the background loop, the UI).
    /// SQLite connections are not safe for concurrent use, so unsynchronised access shows up not as
    /// an orderly failure but as the connection being wedged partway through a transaction — which
    /// surfaces as "cannot start a transaction within a transaction".
    /// The same lock also keeps the write path's reconcile-the-deleted-set read in step with its
    /// write, so a record can't be tombstoned by a write that read a stale list.
    /// </remarks>
    private static readonly object Gate = new();

    private static SqliteConnection? _conn;
    private static bool _dataReady;
    private static bool _failed;

    /// <summary>
    /// Identifies the ACTIVE boat's rows: the boat's guid once one is selected, otherwise
    /// <see cref="LocalScopeId"/> ("local"). Called per operation (never cached) because the
    /// selected boat can change at runtime via Select Boat (#577).
    /// </summary>
    private static string ScopeId()
    {
        var id = AppSettings.BoatId;
        // With no boat selected, boat rows live under "local". NoteBoatIdChanged re-keys them once
        // a boat id arrives with the Carry variant.
        return id?.ToString() ?? LocalScopeId;
    }

    /// <summary>
    /// Identifies the PERSON's rows. Always the person's guid, never a constant.
    /// </summary>
    private static string PersonScopeId() => AppSettings.PersonId.ToString();

    private static string NowStamp()
        => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Open the database, create the schema if absent, and — when nothing has been migrated
    /// yet — fill it once from the existing JSON files. Returns false on any failure; never throws.
    /// </summary>
    private static bool EnsureData()
    {
        // These checks outside the lock make the common case lock-free. They are repeated inside
        // the lock because another thread may have finished or failed in between.
        if (_failed) return false;
        if (_dataReady) return true;
        lock (Gate)
        {
            // Once latched failed, the store stays off until ResetForFactoryReset clears the flag.
            // Nothing else in this class sets it back to false.
            if (_failed) return false;
            if (_dataReady) return true;
            try
            {
                EnsureSchemaLocked();

                // A migration that failed mid-way asks for one more pass at the next open.
                // Without that, the one-shot flags below would hide the failure for good and
                // the app would silently run on with the store empty.
                var reconcile = Preferences.Get(ReconcileKey, false);

                // A pending reconcile forces both passes again even when the meta flags already
                // read "1". GetMetaLocked returns null for a key that was never set, which also
                // counts as not done.
                var needMigrate = GetMetaLocked(MigratedMetaKey) != "1" || reconcile;
                var needRaceFill = GetMetaLocked(RaceFilledMetaKey) != "1" || reconcile;

                // Set BEFORE the one-time backfill passes (which need the read gate
                // serving the store to itself): the read fallback keys off this flag,
                // and reading the entity files once they are DB-canonical (or deleted on
                // upgrade) would be stale or empty.
                _dataReady = true;
                if (needMigrate)
                {
                    FileManager.ImportAllIntoStore();
                    SetMetaLocked(MigratedMetaKey, "1");
                }
                if (needRaceFill)
                {
                    // This runs inside Gate on the same connection. The fill must not take a path
                    // that calls EnsureData again in a way that needs a fresh open.
                    RaceStore.FillLocked(_conn!);
                    SetMetaLocked(RaceFilledMetaKey, "1");
                }
                else
                {
                    // Even when no fill runs, RaceStore is told the tables already hold their
                    // data.
                    RaceStore.NoteAlreadyFilled();
                }

                // A reconcile pass that READ its files has done its job.
                if (needMigrate || needRaceFill)
                {
                    // The reconcile request is cleared only after a pass has actually read its
                    // files, so a failed open keeps it set for the next attempt.
                    Preferences.Set(ReconcileKey, false);

                    // The pass just changed the mirrored rows, so the spine tables are
                    // refreshed right away rather than waiting for the next sync.
                    try { SyncSpineLocked(); } catch { }
                }
                return true;
            }
            catch (Exception ex)
            {
                _dataReady = false;
                CrashLog.Record("LocalStore init", ex);
                MarkFailedLocked();
                return false;
            }
        }
    }

    private static void EnsureSchemaLocked()
    {
        // An already-open connection means the schema and both migrations ran earlier in this
        // process.
        if (_conn is not null) return;

        Directory.CreateDirectory(FileManager.BasePath);
        var path = Path.Combine(FileManager.BasePath, DbFileName);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
        };

        var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            // WAL lets readers and a writer on this file avoid blocking each other. Foreign keys
            // stay off, so the REFERENCES clauses are not enforced and child rows can exist
            // without their parent row.
            cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=OFF;";
            cmd.ExecuteNonQuery();
        }

        // Slice 0. The spine tables all carry the sync envelope
        // (updated_at/source/deleted). PK choices: person/boat/club key on `id`;
        // membership/entry/participation on their natural keys. FKs are declared
        // but foreign_keys=off is already set.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS meta(
  key   TEXT PRIMARY KEY,
  value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS records(
  scope_type TEXT NOT NULL,
  scope_id   TEXT NOT NULL,
  kind       TEXT NOT NULL,
  id         TEXT NOT NULL,
  seq        INTEGER NOT NULL DEFAULT 0,
  json       TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  source     TEXT NOT NULL DEFAULT 'me',
  deleted    INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (scope_type, scope_id, kind, id)
);
CREATE INDEX IF NOT EXISTS ix_records_read
  ON records(scope_type, scope_id, kind, deleted, seq);
CREATE TABLE IF NOT EXISTS person(
  id           TEXT PRIMARY KEY,
  display_name TEXT NOT NULL DEFAULT '',
  updated_at   TEXT NOT NULL,
  source       TEXT NOT NULL DEFAULT 'me',
  deleted      INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS boat(
  id          TEXT PRIMARY KEY,
  name        TEXT NOT NULL DEFAULT '',
  sail_number TEXT NOT NULL DEFAULT '',
  class       TEXT NOT NULL DEFAULT '',
  updated_at  TEXT NOT NULL,
  source      TEXT NOT NULL DEFAULT 'me',
  deleted     INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS club(
  id         TEXT PRIMARY KEY,
  name       TEXT NOT NULL DEFAULT '',
  updated_at TEXT NOT NULL,
  source     TEXT NOT NULL DEFAULT 'me',
  deleted    INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS race(
  id          TEXT PRIMARY KEY,
  club_id     TEXT NULL REFERENCES club(id),
  name        TEXT NOT NULL DEFAULT '',
  starts_at   TEXT NULL,
  course_type TEXT NOT NULL DEFAULT '',
  updated_at  TEXT NOT NULL,
  source      TEXT NOT NULL DEFAULT 'me',
  deleted     INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS membership(
  boat_id    TEXT NOT NULL REFERENCES boat(id),
  crew_id    TEXT NOT NULL,
  person_id  TEXT NULL REFERENCES person(id),
  role       TEXT NOT NULL DEFAULT 'crew',
  status     TEXT NOT NULL DEFAULT 'active',
  updated_at TEXT NOT NULL,
  source     TEXT NOT NULL DEFAULT 'me',
  deleted    INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (boat_id, crew_id)
);
CREATE TABLE IF NOT EXISTS entry(
  race_id    TEXT NOT NULL REFERENCES race(id),
  boat_id    TEXT NOT NULL REFERENCES boat(id),
  class      TEXT NOT NULL DEFAULT '',
  rating     TEXT NOT NULL DEFAULT '',
  updated_at TEXT NOT NULL,
  source     TEXT NOT NULL DEFAULT 'me',
  deleted    INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (race_id, boat_id)
);
CREATE TABLE IF NOT EXISTS participation(
  race_id    TEXT NOT NULL REFERENCES race(id),
  boat_id    TEXT NOT NULL REFERENCES boat(id),
  crew_id    TEXT NOT NULL,
  person_id  TEXT NULL REFERENCES person(id),
  updated_at TEXT NOT NULL,
  source     TEXT NOT NULL DEFAULT 'me',
  deleted    INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (race_id, boat_id, crew_id)
);

-- ---- slice 1 (schema.md §4.2): the race, as one table with a STATUS -------
-- Planned / current / finished were three C# classes (UpcomingRace,
-- WatchSystemConfig, RaceArchiveEntry) copied into each other. Here they are
-- one row that changes status in place, which is what deletes the archive
-- snapshot and the start-of-race wipe. `race` above carries the SPINE columns
-- (name / starts_at / course_type) and is written by SyncSpine; the detail
-- columns live in race_detail so the spine's own derivation is untouched and
-- neither writer can clobber the other's columns.
CREATE TABLE IF NOT EXISTS race_detail(
  race_id            TEXT PRIMARY KEY REFERENCES race(id),
  scope_type         TEXT NOT NULL,
  scope_id           TEXT NOT NULL,
  status             TEXT NOT NULL,            -- planned | current | finished
  seq                INTEGER NOT NULL DEFAULT 0,
  name               TEXT NOT NULL DEFAULT '',
  course_type        TEXT NOT NULL DEFAULT '',
  race_date          TEXT NULL,
  start_time_min     INTEGER NOT NULL DEFAULT 0,
  duration_hours     INTEGER NOT NULL DEFAULT 0,
  postponement_min   INTEGER NOT NULL DEFAULT 0,
  boat_call_min      INTEGER NULL,
  -- The RESOLVED wall-clock boat call. A separate column from the time of day
  -- above rather than derived from it: EffectiveBoatCall rolls back a day when
  -- the muster time falls later in the clock than the gun, and re-deriving a
  -- value the archive already resolved would re-run that edge case on every
  -- read for no gain.
  boat_call_at       TEXT NULL,
  watch_start_min    INTEGER NULL,
  from_port          TEXT NOT NULL DEFAULT '',
  to_port            TEXT NOT NULL DEFAULT '',
  distance_nm        REAL NOT NULL DEFAULT 0,
  race_end_date      TEXT NULL,
  races_per_day      INTEGER NOT NULL DEFAULT 0,
  started_at         TEXT NULL,
  ended_at           TEXT NULL,
  race_ended_at      TEXT NULL,
  elapsed_minutes    INTEGER NOT NULL DEFAULT 0,
  result_status      INTEGER NOT NULL DEFAULT 0,
  result_overall_pos INTEGER NOT NULL DEFAULT 0,
  result_overall_fleet INTEGER NOT NULL DEFAULT 0,
  result_class_pos   INTEGER NOT NULL DEFAULT 0,
  result_class_fleet INTEGER NOT NULL DEFAULT 0,
  result_finish_time TEXT NULL,
  result_elapsed_min INTEGER NOT NULL DEFAULT 0,
  review             TEXT NOT NULL DEFAULT '',
  results_link       TEXT NOT NULL DEFAULT '',
  news_link          TEXT NOT NULL DEFAULT '',
  entry_url          TEXT NOT NULL DEFAULT '',
  whatsapp_link      TEXT NOT NULL DEFAULT '',
  skipper_crew_id    TEXT NULL,
  crew_boss_crew_id  TEXT NULL,
  is_delivery        INTEGER NOT NULL DEFAULT 0,
  system_code        TEXT NOT NULL DEFAULT '',
  rating_list_id     TEXT NULL,
  shift_count        INTEGER NOT NULL DEFAULT 0,
  archive_row_id     TEXT NULL,
  remainder_json     TEXT NOT NULL DEFAULT '{}',
  updated_at         TEXT NOT NULL,
  source             TEXT NOT NULL DEFAULT 'me',
  deleted            INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_race_detail_read
  ON race_detail(scope_type, scope_id, status, deleted, seq);
CREATE TABLE IF NOT EXISTS race_watch_config(
  race_id             TEXT PRIMARY KEY REFERENCES race(id),
  min_on_hours        INTEGER NOT NULL DEFAULT 3,
  max_on_hours        INTEGER NOT NULL DEFAULT 4,
  min_sleep_hours     INTEGER NOT NULL DEFAULT 9,
  night_start_hour    INTEGER NOT NULL DEFAULT 18,
  night_end_hour      INTEGER NOT NULL DEFAULT 6,
  night_shorten_hours INTEGER NOT NULL DEFAULT 1,
  handover_lead_min   INTEGER NOT NULL DEFAULT 12,
  show_start_roles    INTEGER NOT NULL DEFAULT 1,
  rolling_shifts      INTEGER NOT NULL DEFAULT 0,
  include_standby     INTEGER NOT NULL DEFAULT 0,
  shorten_night       INTEGER NOT NULL DEFAULT 0,
  total_crew          INTEGER NOT NULL DEFAULT 0,
  boat_utc_offset_min INTEGER NULL,
  updated_at          TEXT NOT NULL
);
-- The relationships that were JSON arrays inside those three classes. Each is
-- rewritten wholesale for one race, so they carry no per-row tombstone: the
-- race row's own `deleted` is the tombstone that matters for a sync.
CREATE TABLE IF NOT EXISTS race_crew(
  race_id  TEXT NOT NULL REFERENCES race(id),
  crew_id  TEXT NOT NULL,
  kind     TEXT NOT NULL,               -- picked | sailed
  name     TEXT NOT NULL DEFAULT '',
  seq      INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (race_id, crew_id, kind)
);
CREATE TABLE IF NOT EXISTS class_start(
  race_id     TEXT NOT NULL REFERENCES race(id),
  seq         INTEGER NOT NULL,
  class       TEXT NOT NULL DEFAULT '',
  start_min   INTEGER NULL,
  ap_minutes  INTEGER NOT NULL DEFAULT 0,
  resolved_at TEXT NULL,                -- archived races: the wall-clock gun
  PRIMARY KEY (race_id, seq)
);
CREATE TABLE IF NOT EXISTS system_changeover(
  race_id     TEXT NOT NULL REFERENCES race(id),
  seq         INTEGER NOT NULL,
  system_code TEXT NOT NULL DEFAULT '',
  starts_at   TEXT NULL,
  PRIMARY KEY (race_id, seq)
);
CREATE TABLE IF NOT EXISTS race_specialist(
  race_id TEXT NOT NULL REFERENCES race(id),
  role    TEXT NOT NULL,
  crew_id TEXT NOT NULL,
  seq     INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (race_id, role, crew_id)
);
CREATE TABLE IF NOT EXISTS race_chart_column(
  race_id  TEXT NOT NULL REFERENCES race(id),
  crew_id  TEXT NOT NULL,
  position INTEGER NOT NULL,
  PRIMARY KEY (race_id, crew_id)
);
-- PRIMARY KEY is (race_id, seq), not (race_id, kind) (#651 follow-up: ""Boat
-- wide Scheduled Alerts now have the custom reminder but not the name as a
-- description""). This table was built when every Kind could only ever have
-- ONE rule — true right up until #651 let a race carry several DIFFERENT
-- Custom reminders that all share that one Kind. Keying on kind alone meant
-- (a) a second custom reminder silently overwrote the first's row outright,
-- and (b) there was nowhere to put a custom reminder's own name at all — see
-- custom_label below. Keying on seq instead, the same shape class_start
-- already uses, removes both: every row is its own slot regardless of how
-- many share a kind. See MigrateRaceReminderTableLocked for the install that
-- already has a table under the old shape.
CREATE TABLE IF NOT EXISTS race_reminder(
  race_id        TEXT NOT NULL REFERENCES race(id),
  seq            INTEGER NOT NULL DEFAULT 0,
  kind           INTEGER NOT NULL,
  enabled        INTEGER NOT NULL DEFAULT 0,
  interval_hours INTEGER NOT NULL DEFAULT 0,
  -- The user's own text for a Custom rule (ReminderRule.CustomLabel, #651)
  -- — was missing from this table entirely, so it round-tripped as "" and
  -- rendered as a bare ""Reminder""/""Every 4h"" everywhere the boat-wide
  -- reminder list is read back through RaceStore (Scheduled Alerts, Home's
  -- Coming Up, the watch sync payload). A per-crew custom reminder never
  -- had this problem — CrewMember.Reminders lives in the JSON records
  -- table, not this typed one.
  custom_label   TEXT NOT NULL DEFAULT '',
  PRIMARY KEY (race_id, seq)
);
INSERT INTO meta(key, value) VALUES('schema_version', '3')
  ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
            cmd.ExecuteNonQuery();
        }

        // The boat detail table. Owned by BoatStore; created here so it lands in
        // the same migration as the rest of the schema rather than on first use.
        using (var cmd = conn.CreateCommand())
        {
            // The table's SQL comes from BoatStore, but it runs here before
            // MigrateBoatDetailTableLocked, which expects boat_detail to exist.
            cmd.CommandText = BoatStore.CreateTableSql();
            cmd.ExecuteNonQuery();
        }

        MigrateRaceReminderTableLocked(conn);
        MigrateBoatDetailTableLocked(conn);

        // The connection is published only after every schema and migration step has succeeded. A
        // throw before this line leaves _conn null.
        _conn = conn;
    }

    /// <summary>
    /// Adds the owner column to a boat_detail table created without it.
    /// <c>CREATE TABLE IF NOT EXISTS</c> cannot reshape a table that already exists, so
    /// anything new has to land as its own additive migration. Safe on a fresh install too:
    /// it checks for the column first.
    /// </summary>
    private static void MigrateBoatDetailTableLocked(SqliteConnection conn)
    {
        using (var probe2 = conn.CreateCommand())
        {
            probe2.CommandText = "PRAGMA table_info(boat_detail)";
            using var r = probe2.ExecuteReader();
            while (r.Read())
                if (string.Equals(r.GetString(1), "owner_crew_id", StringComparison.Ordinal)) return;
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE boat_detail ADD COLUMN owner_crew_id TEXT NULL";
        cmd.ExecuteNonQuery();
    }

    private static void MigrateRaceReminderTableLocked(SqliteConnection conn)
    {
        using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "PRAGMA table_info(race_reminder)";
            using var r = probe.ExecuteReader();
            while (r.Read())
                if (string.Equals(r.GetString(1), "custom_label", StringComparison.Ordinal))
                    return; // already the new shape — keyed (race_id, seq) WITH custom_label
        }

        // Captures the old rows, because the table has to be dropped
        // rather than ALTERed to change a PRIMARY KEY.
        var saved = new List<(string RaceId, int Seq, int Kind, int Enabled, int Hours)>();
        using (var read = conn.CreateCommand())
        {
            read.CommandText = "SELECT race_id, seq, kind, enabled, interval_hours FROM race_reminder";
            using var r = read.ExecuteReader();
            while (r.Read()) saved.Add((r.GetString(0), (int)r.GetInt64(1), (int)r.GetInt64(2), (int)r.GetInt64(3), (int)r.GetInt64(4)));
        }

        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
DROP TABLE race_reminder;
CREATE TABLE race_reminder(
  race_id        TEXT NOT NULL REFERENCES race(id),
  seq            INTEGER NOT NULL DEFAULT 0,
  kind           INTEGER NOT NULL,
  enabled        INTEGER NOT NULL DEFAULT 0,
  interval_hours INTEGER NOT NULL DEFAULT 0,
  custom_label   TEXT NOT NULL DEFAULT '',
  PRIMARY KEY (race_id, seq)
);";
            cmd.ExecuteNonQuery();
        }

        // Old rows keep their race_id and seq and get an empty custom label, which is the same
        // value the column's default gives.
        foreach (var s in saved)
            using (var ins = conn.CreateCommand())
            {
                ins.Transaction = tx;
                ins.CommandText =
                    @"INSERT INTO race_reminder(race_id, seq, kind, enabled, interval_hours, custom_label)
VALUES(@id, @seq, @kind, @on, @hours, '')";
                ins.Parameters.AddWithValue("@id", s.RaceId);
                ins.Parameters.AddWithValue("@seq", s.Seq);
                ins.Parameters.AddWithValue("@kind", s.Kind);
                ins.Parameters.AddWithValue("@on", s.Enabled);
                ins.Parameters.AddWithValue("@hours", s.Hours);
                ins.ExecuteNonQuery();
            }
        tx.Commit();
    }

    private static void MarkFailedLocked()
    {
        _failed = true;
        // This runs inside catch blocks, so a failure to write preferences is swallowed to keep
        // the failure path itself from throwing.
        try { Preferences.Set(ReconcileKey, true); } catch { }
    }

    /// <summary>
    /// Read all live records for this boat and kind (in seq order). Returns false when the database
    /// cannot be used, in which case the caller should fall back to the legacy JSON file route.
    /// </summary>
    internal static bool TryReadList(string kind, out List<string> jsons)
        => TryReadListIn(ScopeTypeBoat, ScopeId(), kind, out jsons);

    /// <summary>Read all live records for a boat other than the active one (crew directory).</summary>
    internal static bool TryReadListForBoat(Guid boatId, string kind, out List<string> jsons)
        => TryReadListIn(ScopeTypeBoat, boatId.ToString(), kind, out jsons);

    private static bool TryReadListIn(string scopeType, string scopeId, string kind, out List<string> jsons)
    {
        jsons = new List<string>();
        // EnsureData is called before taking Gate, because it takes Gate itself.
        if (!EnsureData()) { return false; }
        lock (Gate)
        {
            try
            {
                using var cmd = _conn!.CreateCommand();
                cmd.CommandText = @"SELECT json FROM records
WHERE scope_type=@st AND scope_id=@si AND kind=@k AND deleted=0
ORDER BY seq";
                cmd.Parameters.AddWithValue("@st", scopeType);
                cmd.Parameters.AddWithValue("@si", scopeId);
                cmd.Parameters.AddWithValue("@k", kind);
                using var r = cmd.ExecuteReader();
                while (r.Read()) { jsons.Add(r.GetString(0)); }
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore read", ex);
                MarkFailedLocked();
                jsons.Clear();
                return false;
            }
        }
    }

    /// <summary>
    /// Ids of this boat's records of a kind that have been tombstoned by a write that dropped them.
    /// </summary>
    internal static bool TryReadDeletedIds(string kind, out HashSet<string> ids)
    {
        ids = new HashSet<string>(StringComparer.Ordinal);
        if (!EnsureData()) { return false; }

        // Captured before the lock.
        var scope = ScopeId();
        lock (Gate)
        {
            try
            {
                using var cmd = _conn!.CreateCommand();
                cmd.CommandText = @"SELECT id FROM records
WHERE scope_type=@st AND scope_id=@si AND kind=@k AND deleted=1";
                cmd.Parameters.AddWithValue("@st", ScopeTypeBoat);
                cmd.Parameters.AddWithValue("@si", scope);
                cmd.Parameters.AddWithValue("@k", kind);
                using var r = cmd.ExecuteReader();
                while (r.Read()) { ids.Add(r.GetString(0)); }
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore read", ex);
                MarkFailedLocked();
                ids.Clear();
                return false;
            }
        }
    }

    /// <summary>
    /// Read a singleton kind of the active boat.
    /// </summary>
    internal static bool TryReadSingle(string kind, out string? json)
    {
        json = null;
        if (!TryReadList(kind, out var all)) { return false; }
        // A singleton is the lowest-seq live row. If more than one exists, only the first one is
        // returned.
        if (all.Count > 0) { json = all[0]; }
        return true;
    }

    /// <summary>
    /// Read a singleton kind that belongs to the PERSON. Distinct from
    /// <see cref="TryReadSingle"/> because the person's rows belong to them across boats while
    /// the boat's own settings are per boat.
    /// </summary>
    internal static bool TryReadPersonSingle(string kind, out string? json)
    {
        json = null;
        if (!TryReadListIn(ScopeTypePerson, PersonScopeId(), kind, out var all)) { return false; }
        if (all.Count > 0) { json = all[0]; }
        return true;
    }

    /// <summary>
    /// Write a person-scoped singleton into the person's rows.
    /// </summary>
    internal static bool TryWritePersonSingle(string kind, string json)
    {
        if (!EnsureData()) { return false; }
        var scope = PersonScopeId();
        lock (Gate)
        {
            try
            {
                WriteRowsLocked(ScopeTypePerson, scope, kind,
                    new List<(string id, string json)> { (SingletonId, json) });
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore person write", ex);
                MarkFailedLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Mirror a person-scoped JSON file into the database (its ONLY row under singleton,
    /// or an empty list as a tombstone). DB mirror only.
    /// </summary>
    internal static void WritePersonRowRaw(string kind, string? json)
    {
        // A null JSON writes an empty list, which tombstones the existing singleton row instead of
        // removing it.
        var rows = json is not null
            ? new List<(string, string)> { (SingletonId, json) }
            : new List<(string, string)>();
        var scope = PersonScopeId();
        lock (Gate)
        {
            // This path has no EnsureData call and no catch, so an exception reaches the caller
            // and the store is not latched off.
            WriteRowsLocked(ScopeTypePerson, scope, kind, rows);
        }
    }

    /// <summary>Read all live records of a person-scoped kind, in seq order.</summary>
    internal static bool TryReadPersonList(string kind, out List<string> jsons)
        => TryReadListIn(ScopeTypePerson, PersonScopeId(), kind, out jsons);

    /// <summary>
    /// Write a person-scoped kind's rows.
    /// </summary>
    internal static bool TryWritePersonList(string kind, List<(string id, string json)> rows)
    {
        if (!EnsureData()) { return false; }
        var scope = PersonScopeId();
        lock (Gate)
        {
            try
            {
                WriteRowsLocked(ScopeTypePerson, scope, kind, rows);
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore person write", ex);
                MarkFailedLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Replace all records of this kind with these rows (in seq order) in a single transaction.
    /// A DB failure latches off and returns false.
    /// </summary>
    internal static bool TryWriteList(string kind, List<(string id, string json)> rows)
    {
        if (!EnsureData()) { return false; }
        lock (Gate)
        {
            try
            {
                WriteRowsLocked(kind, rows);
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore write", ex);
                MarkFailedLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Write a singleton kind of the active boat.
    /// </summary>
    internal static bool TryWriteSingle(string kind, string json)
        => TryWriteList(kind, new List<(string, string)> { (SingletonId, json) });

    /// <summary>Mirror a file-written JSON entity into the database (caller passes the exact list/object that was saved).</summary>
    internal static void WriteRowsRaw(string kind, List<(string id, string json)> rows)
    {
        lock (Gate)
        {
            // As with the other Raw mirrors, exceptions are not caught here and go straight to the
            // caller.
            WriteRowsLocked(kind, rows);
        }
    }

    /// <summary>Mirror a person-scoped JSON entity into the database.</summary>
    internal static void WritePersonRowsRaw(string kind, List<(string id, string json)> rows)
    {
        var scope = PersonScopeId();
        lock (Gate)
        {
            WriteRowsLocked(ScopeTypePerson, scope, kind, rows);
        }
    }

    /// <param name="rows">
    /// (id, json) in seq order. Runs inside a single transaction. Rows whose json is unchanged
    /// and not currently tombstoned keep their existing seq — inserting ANYWHERE no longer
    /// bumps every neighbour's seq. Changed/new rows get their list position; missing rows are
    /// tombstoned so a later reconcile can detect the deletion. last-write-wins.
    /// </param>
    private static void WriteRowsLocked(string kind, List<(string id, string json)> rows)
        => WriteRowsLocked(ScopeTypeBoat, ScopeId(), kind, rows);

    private static void WriteRowsLocked(string scopeType, string scope, string kind, List<(string id, string json)> rows)
    {
                // One stamp for the whole write, so every row this call changes carries the same
                // updated_at.
                var stamp = NowStamp();
                using var tx = _conn!.BeginTransaction();

                // Current rows, live and tombstoned alike, so a re-adopted id is revived.
                var existing = new Dictionary<string, (long seq, string json, bool deleted)>(StringComparer.Ordinal);
                using (var read = _conn.CreateCommand())
                {
                    read.Transaction = tx;
                    read.CommandText =
                        @"SELECT id, seq, json, deleted FROM records
WHERE scope_type=@st AND scope_id=@si AND kind=@k";
                    read.Parameters.AddWithValue("@st", scopeType);
                    read.Parameters.AddWithValue("@si", scope);
                    read.Parameters.AddWithValue("@k", kind);
                    using var rd = read.ExecuteReader();
                    while (rd.Read())
                    {
                        // The map holds live and tombstoned rows alike. An id seen twice in the
                        // table cannot occur because (scope_type, scope_id, kind, id) is the
                        // primary key.
                        existing[rd.GetString(0)] = (rd.GetInt64(1), rd.GetString(2), rd.GetInt64(3) != 0);
                    }
                }

                using var upsert = _conn.CreateCommand();
                upsert.Transaction = tx;
                upsert.CommandText = @"INSERT INTO records(scope_type, scope_id, kind, id, seq, json, updated_at, source, deleted)
VALUES(@st, @si, @k, @id, @seq, @json, @t, 'me', 0)
ON CONFLICT(scope_type, scope_id, kind, id) DO UPDATE
SET seq=excluded.seq, json=excluded.json, updated_at=excluded.updated_at, source='me', deleted=0";
                var pId = upsert.Parameters.Add("@id", SqliteType.Text);
                var pSeq = upsert.Parameters.Add("@seq", SqliteType.Integer);
                var pJson = upsert.Parameters.Add("@json", SqliteType.Text);
                var pT = upsert.Parameters.Add("@t", SqliteType.Text);
                upsert.Parameters.AddWithValue("@st", scopeType);
                upsert.Parameters.AddWithValue("@si", scope);
                upsert.Parameters.AddWithValue("@k", kind);

                using var seqOnly = _conn.CreateCommand();
                seqOnly.Transaction = tx;
                seqOnly.CommandText = @"UPDATE records SET seq=@seq
WHERE scope_type=@st AND scope_id=@si AND kind=@k AND id=@id";
                var pSId = seqOnly.Parameters.Add("@id", SqliteType.Text);
                var pSSeq = seqOnly.Parameters.Add("@seq", SqliteType.Integer);
                seqOnly.Parameters.AddWithValue("@st", scopeType);
                seqOnly.Parameters.AddWithValue("@si", scope);
                seqOnly.Parameters.AddWithValue("@k", kind);

                // seq is the position in the caller's list, starting at 0. For example, moving the
                // third of three unchanged rows to the front gives seq 0 to it and, through
                // seqOnly, 1 and 2 to the other two, with no JSON or updated_at change.
                for (var i = 0; i < rows.Count; i++)
                {
                    var (id, json) = rows[i];
                    if (existing.TryGetValue(id, out var prev))
                    {
                        // Every id the caller still lists is taken out of the map, so whatever is
                        // left after the loop is exactly the set of rows the caller dropped.
                        existing.Remove(id);
                        // A row counts as unchanged only when it is live and its JSON matches
                        // exactly. A tombstoned row with identical JSON still falls through to the
                        // upsert below, which sets deleted=0 again and stamps it, so re-adding a
                        // dropped id revives it instead of leaving it hidden.
                        if (!prev.deleted && prev.json == json)
                        {
                            // Unchanged: keep the row and its updated_at; only its position may move.
                            if (prev.seq != i)
                            {
                                pSId.Value = id;
                                pSSeq.Value = (long)i;
                                seqOnly.ExecuteNonQuery();
                            }
                            continue;
                        }
                    }

                    pId.Value = id;
                    pSeq.Value = (long)i;
                    pJson.Value = json;
                    pT.Value = stamp;
                    // This is an INSERT for a new id and an UPDATE for a changed or revived one.
                    // Either way the row ends up live, with source 'me' and this call's stamp.
                    upsert.ExecuteNonQuery();
                }

                // Remaining rows are absent from the caller's list = deleted.
                if (existing.Count > 0)
                {
                    using var tomb = _conn.CreateCommand();
                    tomb.Transaction = tx;
                    tomb.CommandText = @"UPDATE records SET deleted=1, updated_at=@t
WHERE scope_type=@st AND scope_id=@si AND kind=@k AND id=@id AND deleted=0";
                    var tId = tomb.Parameters.Add("@id", SqliteType.Text);
                    tomb.Parameters.AddWithValue("@t", stamp);
                    tomb.Parameters.AddWithValue("@st", scopeType);
                    tomb.Parameters.AddWithValue("@si", scope);
                    tomb.Parameters.AddWithValue("@k", kind);
                    foreach (var kvp in existing)
                    {
                        // Rows that are already tombstoned are skipped so their updated_at keeps
                        // the time of the original deletion instead of moving forward on every
                        // write.
                        if (!kvp.Value.deleted) { tId.Value = kvp.Key; tomb.ExecuteNonQuery(); }
                    }
                }

                // Nothing is visible to readers until this commit. If any statement throws, the
                // transaction is disposed without a commit and the rows stay as they were before
                // the call.
                tx.Commit();
    }

    /// <summary>
    /// Query this boat's database under the shared gate (EnsureData + lock + failure latch).
    /// For worker modules that need raw rows beyond the JSON-list read API. Returns false — and
    /// the caller falls back — if the store is unavailable or the query throws.
    /// </summary>
    internal static bool TryQuery(Action<SqliteConnection> work)
    {
        if (!EnsureData()) { return false; }
        lock (Gate)
        {
            try
            {
                // The work runs while holding Gate, and any exception from it latches the whole
                // store off, not just this call.
                work(_conn!);
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore query", ex);
                MarkFailedLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Write transaction under the shared gate, for the non-record tables.
    /// Commits on success; returns false — and the caller keeps its canonical copy — if the
    /// store is unavailable or the work throws (the transaction is rolled back on dispose).
    /// </summary>
    internal static bool TryWrite(Action<SqliteConnection, SqliteTransaction> work)
    {
        if (!EnsureData()) { return false; }
        lock (Gate)
        {
            try
            {
                // The transaction is created by a using statement. An exception from work skips
                // the commit, and disposal rolls it back.
                using var tx = _conn!.BeginTransaction();
                work(_conn, tx);
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore write", ex);
                MarkFailedLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// UTC with "O" gives fixed-width timestamps, so comparing them as text sorts them in time
    /// order.
    /// </summary>
    internal static string Stamp() => NowStamp();

    /// <summary>True when the database opens and is not latched failed.</summary>
    internal static bool IsAvailable => EnsureData();

    /// <summary>The scope type of the active boat's rows.</summary>
    internal static string CurrentScopeType => ScopeTypeBoat;

    /// <summary>This boat's scope id — for filtering <c>records</c> reads by owner.</summary>
    internal static string CurrentScopeId() => ScopeId();

    /// <summary>
    /// Factory reset: close the connection, clear its pool and the failure latch, and delete the
    /// DB file with its WAL/shm siblings.
    ///
    /// Only safe when no read()/write() is queued behind the lock on another thread.
    /// </summary>
    internal static void ResetForFactoryReset()
    {
        lock (Gate)
        {
            var conn = _conn;
            _conn = null;
            // Clearing both flags means the next EnsureData opens a fresh file and runs the JSON
            // import again, because the new database has no meta keys.
            _dataReady = false;
            _failed = false;

            if (conn is not null)
            {
                // Each step has its own try, so a failure to close or dispose still lets the files
                // be deleted. ClearPool releases any pooled handle that would otherwise keep the
                // file open.
                try { conn.Close(); } catch { }
                try { SqliteConnection.ClearPool(conn); } catch { }
                try { conn.Dispose(); } catch { }
            }

            var dbPath = Path.Combine(FileManager.BasePath, DbFileName);
            // In WAL mode the database is spread over three files. Deleting only the main file
            // would leave a WAL that could be replayed into a new database with the same name.
            foreach (var path in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
            {
                FactoryReset.DeleteFile(path);
            }
        }
    }

    /// <summary>
    /// Keep the per-boat store matching AppSettings.BoatId when it moves.
    ///
    /// `change` picks the variant (#649): Carry (the default) is the in-place rescope — used
    /// wherever the boat's identity moves WITHOUT changing which boat it is: every boat-scoped
    /// row (records, race_detail, boat, boat_detail, membership, entry, participation) is
    /// re-keyed to the new id. Switch is a USER choice to work on a DIFFERENT boat (Select Boat):
    /// nothing is re-keyed, so the boat being left behind keeps its own rows.
    /// </summary>
    internal static void NoteBoatIdChanged(Guid? oldId, Guid? newId, BoatIdChange change = BoatIdChange.Carry)
    {
        var oldScope = oldId?.ToString() ?? LocalScopeId;
        var newScope = newId?.ToString() ?? LocalScopeId;

        // Two null ids both map to "local" and count as equal, so nothing is invalidated or moved.
        if (oldScope == newScope) { return; }

        // The cache is dropped for both variants, including Switch, since the active boat's detail
        // changes either way.
        BoatStore.Invalidate();

        if (change == BoatIdChange.Switch)
        {
            // Hands off the id-rescope entirely — see the method's summary.
            return;
        }

        // Unlike the Try* calls, this does not go through EnsureData. It only opens the schema, so
        // a rescope can run before the one-time import.
        if (_failed) { return; }
        lock (Gate)
        {
            if (_failed) { return; }
            try
            {
                EnsureSchemaLocked();
                using var tx = _conn!.BeginTransaction();
                // UPDATE OR REPLACE means that when the new scope already holds a row with the
                // same key, that row is replaced by the moved one rather than the statement
                // failing. All seven statements commit together or not at all.
                foreach (var sql in new[]
                {
                    "UPDATE OR REPLACE records SET scope_id=@n WHERE scope_type='boat' AND scope_id=@o",
                    "UPDATE OR REPLACE race_detail SET scope_id=@n WHERE scope_type='boat' AND scope_id=@o",
                    // The boat row is re-keyed rather than deleted.
                    "UPDATE OR REPLACE boat SET id=@n WHERE id=@o",
                    BoatStore.MoveScopeSql(),
                    "UPDATE OR REPLACE membership SET boat_id=@n WHERE boat_id=@o",
                    "UPDATE OR REPLACE entry SET boat_id=@n WHERE boat_id=@o",
                    "UPDATE OR REPLACE participation SET boat_id=@n WHERE boat_id=@o",
                })
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@n", newScope);
                    cmd.Parameters.AddWithValue("@o", oldScope);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore rescope", ex);
                MarkFailedLocked();
            }
        }
    }

    /// <summary>
    /// Tombstone every on-device row under a boat's scope so the boat stops taking part in the
    /// local store.
    /// </summary>
    /// <remarks>
    /// Routing through the normal tombstone path is what makes this survive a reconcile. The race
    /// detail rows go too, so nothing keyed on this scope is left pointing at a boat that no
    /// longer exists.
    /// </remarks>
    internal static bool DeleteBoatScope(Guid boatId)
    {
        if (!EnsureData()) { return false; }
        var id = boatId.ToString();
        lock (Gate)
        {
            // This is checked again under the lock because another thread may have latched the
            // store after EnsureData returned.
            if (_failed) { return false; }
            try
            {
                using var tx = _conn!.BeginTransaction();
                var stamp = NowStamp();
                // Every kind under the boat's scope is tombstoned in one statement, so a later
                // list write cannot find any of them live.
                Exec(tx, "UPDATE records SET deleted=1, updated_at=@t WHERE scope_type='boat' AND scope_id=@s AND deleted=0", ("@t", stamp), ("@s", id));

                // The race detail rows stay as tombstones rather than being deleted;
                // the reads already filter `deleted=0`. The child lists (crew picked,
                // start order, watch roles, chart columns, reminders) and the one-to-one
                // watch config are removed outright.
                foreach (var child in new[] { "race_crew", "class_start", "system_changeover",
                    "race_specialist", "race_chart_column", "race_reminder", "race_watch_config" })
                {
                    // The subselect does not filter on deleted, so children of race_detail rows
                    // that were already tombstoned are removed as well.
                    Exec(tx, $"DELETE FROM {child} WHERE race_id IN (SELECT race_id FROM race_detail WHERE scope_type='boat' AND scope_id=@s)",
                        ("@s", id));
                }
                Exec(tx, "UPDATE race_detail SET deleted=1, updated_at=@t WHERE scope_type='boat' AND scope_id=@s AND deleted=0",
                    ("@t", stamp), ("@s", id));

                // boat_detail's tombstone SQL is owned by BoatStore so the column list
                // lives in one place.
                Exec(tx, "UPDATE boat SET deleted=1, updated_at=@t WHERE id=@s AND deleted=0", ("@t", stamp), ("@s", id));
                Exec(tx, BoatStore.DeleteScopeSql(), ("@t", stamp), ("@s", id));
                foreach (var junction in new[] { "membership", "entry", "participation" })
                {
                    Exec(tx, $"UPDATE {junction} SET deleted=1, updated_at=@t WHERE boat_id=@s AND deleted=0",
                        ("@t", stamp), ("@s", id));
                }
                tx.Commit();
            }
            catch (Exception ex)
            {
                CrashLog.Record("LocalStore delete boat", ex);
                MarkFailedLocked();
                return false;
            }
        }
        // The boat is gone, so BoatStore's cached state is dropped.
        BoatStore.Invalidate();
        return true;
    }

    /// <summary>
    /// Mirror the spine records into the relational tables so a query can join them.
    /// </summary>
    internal static void SyncSpine()
    {
        if (!EnsureData()) { return; }
        lock (Gate)
        {
            // A failed mirror pass is swallowed without latching the store off, so reads and
            // writes of records go on working.
            try { SyncSpineLocked(); }
            catch { } // A failed pass leaves the previous mirror in place.
        }
    }

    /// <summary>
    /// Fill person, boat, membership, race, entry and participation from the active boat's
    /// records, tombstoning what the records no longer report.
    /// </summary>
    private static void SyncSpineLocked()
    {
        var scope = ScopeId();
        // One stamp is shared by every row this pass touches.
        var stamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // One snapshot per side, so the mirror is internally consistent.
        var skippers = ReadKindLocked<CrewMember>("allcrew");
        var myCrew = ReadKindLocked<CrewMember>("racecrew");
        var pastRaces = ReadKindLocked<RaceArchiveEntry>("races");
        var planned = ReadKindLocked<UpcomingRace>("upcomingraces");
        // The current race comes from preferences, not from the records table.
        var watch = WatchSystemConfig.LoadFromPreferences();

        // The person these rows belong to.
        var personId = AppSettings.PersonId.ToString();

        // The crew row that IS the person, resolved by id rather than by name —
        // there can be two crew with one name.
        var myCrewId = AppSettings.MyCrewId;
        var personName = AppSettings.PersonName;
        // The stored name is used when present. Otherwise the display name of the crew row
        // matching MyCrewId is used, and otherwise an empty string.
        if (string.IsNullOrWhiteSpace(personName) && myCrewId.HasValue)
            personName = skippers.FirstOrDefault(c => c.Id == myCrewId.Value)?.DisplayName ?? "";

        var boatName = AppSettings.BoatName ?? "";
        var boatSail = AppSettings.SailNumber ?? "";
        var boatClass = AppSettings.BoatClass ?? "";
        var boatRating = AppSettings.OurBoatRating;
        // A rating of zero or below is stored as an empty string, not "0". Invariant culture keeps
        // the decimal point fixed whatever the device locale.
        var boatRatingDb = boatRating > 0 ? boatRating.ToString(CultureInfo.InvariantCulture) : "";

        // The boat's owner (#595), as a crew id; null when none has been chosen.
        var ownerCrewId = AppSettings.BoatOwnerCrewId;

        // There is no catch here. An exception leaves the transaction uncommitted, and Dispose in
        // the finally block rolls it back, so the previous mirror stays whole.
        var tx = _conn!.BeginTransaction();
        try
        {
            // PERSON: the device's own person row, even when no crew row is the person.
            Upsert(tx,
                @"INSERT INTO person(id, display_name, updated_at, source, deleted)
VALUES(@id, @name, @t, 'me', 0)
ON CONFLICT(id) DO UPDATE SET display_name=excluded.display_name, deleted=0, updated_at=excluded.updated_at
WHERE person.display_name<>excluded.display_name OR person.deleted<>0",
                ("@id", personId), ("@name", personName ?? ""), ("@t", stamp));

            // BOAT.
            Upsert(tx,
                @"INSERT INTO boat(id, name, sail_number, class, updated_at, source, deleted)
VALUES(@id, @name, @sail, @class, @t, 'me', 0)
ON CONFLICT(id) DO UPDATE SET name=excluded.name, sail_number=excluded.sail_number, class=excluded.class,
  deleted=0, updated_at=excluded.updated_at
WHERE boat.name<>excluded.name OR boat.sail_number<>excluded.sail_number OR boat.class<>excluded.class
  OR boat.deleted<>0",
                ("@id", scope), ("@name", boatName), ("@sail", boatSail), ("@class", boatClass), ("@t", stamp));

            // Each crew id's person, for the participation rows below.
            var crew = skippers.Where(c => c.PersonId.HasValue)
                .ToDictionary(c => c.Id.ToString(), c => c.PersonId!.Value.ToString(), StringComparer.Ordinal);

            // The crew ids loaded here are what the membership tombstone below compares against.
            // Every crew member counts, including those with no person.
            KeepSet(tx, skippers.Select(c => c.Id.ToString()));

            foreach (var c in skippers)
            {
                if (!c.PersonId.HasValue) { continue; }
                var pid = c.PersonId.Value.ToString();
                // The device's own person row was already written above with source 'me'. It is
                // skipped here so a crew row does not overwrite it with source 'boat'. The
                // comparison ignores case because the two guids may come from different string
                // paths.
                if (string.Equals(pid, personId, StringComparison.OrdinalIgnoreCase)) { continue; }

                // Someone else's person: it needs a row for the membership's
                // person_id to point at.
                Upsert(tx,
                    @"INSERT INTO person(id, display_name, updated_at, source, deleted)
VALUES(@id, @name, @t, 'boat', 0)
ON CONFLICT(id) DO UPDATE SET display_name=excluded.display_name, deleted=0, updated_at=excluded.updated_at
WHERE person.display_name<>excluded.display_name OR person.deleted<>0",
                    ("@id", pid), ("@name", c.DisplayName ?? ""), ("@t", stamp));
            }

            // MEMBERSHIP: one row per crew member of this boat.
            foreach (var c in skippers)
            {
                var isMe = myCrewId.HasValue && myCrewId.Value == c.Id;
                // A crew row with no PersonId still maps to the device's person when it is the
                // crew row that is "me". Any other crew row without one gets NULL.
                var personIdForCrew = c.PersonId?.ToString() ?? (isMe ? personId : null);

                // Role: the chosen owner, else admin, else crew.
                var ownerCrew = ownerCrewId.HasValue && ownerCrewId.Value == c.Id;
                // The owner role takes precedence over admin. For example, an admin who is also
                // the chosen owner is stored as "owner".
                var role = ownerCrew ? "owner" : c.IsBoatAdmin ? "admin" : "crew";

                Upsert(tx,
                    @"INSERT INTO membership(boat_id, crew_id, person_id, role, status, updated_at, source, deleted)
VALUES(@b, @c, @p, @role, 'active', @t, 'me', 0)
ON CONFLICT(boat_id, crew_id) DO UPDATE SET person_id=excluded.person_id, role=excluded.role, status=excluded.status,
  deleted=0, updated_at=excluded.updated_at
WHERE membership.person_id IS NOT excluded.person_id OR membership.role<>excluded.role OR membership.status<>excluded.status
  OR membership.deleted<>0",
                    ("@b", scope), ("@c", c.Id.ToString()),
                    ("@p", (object?)personIdForCrew ?? DBNull.Value), ("@role", role), ("@t", stamp));
            }

            // A crew member who has left the boat is tombstoned, not deleted.
            Exec(tx,
                @"UPDATE membership SET deleted=1, updated_at=@t
WHERE boat_id=@b AND deleted=0 AND crew_id NOT IN (SELECT id FROM spine_keep)",
                ("@b", scope), ("@t", stamp));

            // RACES. A race is one row: past, planned and the current race, keyed by race id.
            var raceSpine = new Dictionary<string, (string Name, string? StartsAt, string Course)>(StringComparer.Ordinal);
            foreach (var r in pastRaces)
            {
                // Archive entries without a RaceId fall back to their own Id. The participation
                // pass below uses the same rule, so both passes key a past race the same way.
                var id = (r.RaceId != Guid.Empty ? r.RaceId : r.Id).ToString();
                // "O" gives a round-trip ISO 8601 string. A StartedAt left at its default is
                // stored as NULL, not as a year-one timestamp.
                raceSpine[id] = (r.Name ?? "", r.StartedAt == default ? null : r.StartedAt.ToString("O"), r.CourseType ?? "");
            }
            foreach (var r in planned)
            {
                // The start is the race date at midnight plus the time of day. For example, a
                // StartTime of 2h30m gives 02:30 on that date. A default Date yields NULL.
                var startsAt = r.Date == default ? null : (r.Date.Date + r.StartTime).ToString("O");
                raceSpine[r.Id.ToString()] = (r.Name ?? "", startsAt, r.CourseType ?? "");
            }
            // This comes after the past and planned loops, so when the current race shares an id
            // with one of them, the watch config's name, start and course win.
            if (watch.RaceId != Guid.Empty)
            {
                raceSpine[watch.RaceId.ToString()] = (watch.RaceName ?? "",
                    watch.HasRaceStart ? watch.EffectiveRaceStart.ToString("O") : null,
                    watch.CourseType ?? "");
            }

            // KeepSet empties spine_keep each time. The tombstone statements for races and entries
            // must run before the participation KeepSet below replaces these ids.
            KeepSet(tx, raceSpine.Keys);
            foreach (var (raceId, race) in raceSpine)
            {
                // The club is left out of the update, so one mirrored from elsewhere is not
                // cleared. Course type is stored verbatim.
                Upsert(tx,
                    @"INSERT INTO race(id, club_id, name, starts_at, course_type, updated_at, source, deleted)
VALUES(@id, NULL, @name, @starts, @course, @t, 'me', 0)
ON CONFLICT(id) DO UPDATE SET name=excluded.name, starts_at=excluded.starts_at, course_type=excluded.course_type,
  deleted=0, updated_at=excluded.updated_at
WHERE race.name<>excluded.name OR race.starts_at IS NOT excluded.starts_at OR race.course_type<>excluded.course_type
  OR race.deleted<>0",
                    ("@id", raceId), ("@name", race.Name),
                    ("@starts", (object?)race.StartsAt ?? DBNull.Value), ("@course", race.Course), ("@t", stamp));
                Upsert(tx,
                    @"INSERT INTO entry(race_id, boat_id, class, rating, updated_at, source, deleted)
VALUES(@r, @b, @class, @rating, @t, 'me', 0)
ON CONFLICT(race_id, boat_id) DO UPDATE SET class=excluded.class, rating=excluded.rating, deleted=0,
  updated_at=excluded.updated_at
WHERE entry.class<>excluded.class OR entry.rating<>excluded.rating OR entry.deleted<>0",
                    ("@r", raceId), ("@b", scope), ("@class", boatClass), ("@rating", boatRatingDb), ("@t", stamp));
            }
            // A race this boat no longer reports is tombstoned only when no other boat
            // still has a live entry in it.
            Exec(tx,
                @"UPDATE race SET deleted=1, updated_at=@t
WHERE deleted=0
  AND id IN (SELECT race_id FROM entry WHERE boat_id=@b AND race_id NOT IN (SELECT id FROM spine_keep))
  AND NOT EXISTS (SELECT 1 FROM entry e2 WHERE e2.race_id=race.id AND e2.boat_id<>@b AND e2.deleted=0)",
                ("@b", scope), ("@t", stamp));
            // The entry itself is the boat's own record, so it goes for every race this
            // boat no longer reports, whoever else shares the race.
            Exec(tx, "UPDATE entry SET deleted=1, updated_at=@t WHERE boat_id=@b AND deleted=0 AND race_id NOT IN (SELECT id FROM spine_keep)",
                ("@b", scope), ("@t", stamp));

            // PARTICIPATION: the crew of past races, the live roster for the current race,
            // and the picked crew of planned races.
            var crewOut = new List<(string raceId, string crewId)>();
            foreach (var re in pastRaces)
            {
                var raceId = (re.RaceId != Guid.Empty ? re.RaceId : re.Id).ToString();
                foreach (var cid in re.CrewIds) { crewOut.Add((raceId, cid.ToString())); }
            }
            if (watch.RaceId != Guid.Empty)
                foreach (var c in myCrew) { crewOut.Add((watch.RaceId.ToString(), c.Id.ToString())); }
            foreach (var race in planned)
                foreach (var cid in race.SelectedCrewIds) { crewOut.Add((race.Id.ToString(), cid.ToString())); }

            // Participation keys are built as "raceId|crewId" to match the concatenation in the
            // tombstone UPDATE below. Distinct avoids repeated inserts when a crew id appears
            // twice for one race.
            KeepSet(tx, crewOut.Select(p => p.raceId + "|" + p.crewId).Distinct());
            foreach (var (raceId, crewId) in crewOut)
            {
                var mine = myCrewId.HasValue && myCrewId.Value.ToString() == crewId;
                // The crew map's person is preferred. Only the device's own crew row falls back to
                // personId, and everyone else without one gets NULL.
                string? participationPerson = crew.TryGetValue(crewId, out var p) ? p : (mine ? personId : null);

                Upsert(tx,
                    @"INSERT INTO participation(race_id, boat_id, crew_id, person_id, updated_at, source, deleted)
VALUES(@r, @b, @c, @p, @t, 'me', 0)
ON CONFLICT(race_id, boat_id, crew_id) DO UPDATE SET person_id=excluded.person_id, deleted=0, updated_at=excluded.updated_at
WHERE participation.person_id IS NOT excluded.person_id OR participation.deleted<>0",
                    ("@r", raceId), ("@b", scope), ("@c", crewId), ("@p", (object?)participationPerson ?? DBNull.Value), ("@t", stamp));
            }
            // Keep-set ids are "raceId|crewId".
            Exec(tx,
                @"UPDATE participation SET deleted=1, updated_at=@t
WHERE boat_id=@b AND deleted=0 AND (race_id || '|' || crew_id) NOT IN (SELECT id FROM spine_keep)",
                ("@b", scope), ("@t", stamp));

            tx.Commit();
        }
        finally
        {
            tx?.Dispose();
        }
    }

    /// <summary>All live rows of a kind, parsed. Used by the spine sync only.</summary>
    private static List<T> ReadKindLocked<T>(string kind)
    {
        var list = new List<T>();
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = @"SELECT json FROM records
WHERE scope_type=@st AND scope_id=@si AND kind=@k AND deleted=0
ORDER BY seq";
        cmd.Parameters.AddWithValue("@st", ScopeTypeBoat);
        // The scope is read again per call. SyncSpineLocked's own scope is captured separately, so
        // both must see the same BoatId for the snapshot and the writes to agree.
        cmd.Parameters.AddWithValue("@si", ScopeId());
        cmd.Parameters.AddWithValue("@k", kind);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            try
            {
                var json = r.GetString(0);
                var value = JsonSerializer.Deserialize<T>(json);
                // JSON whose content is the literal null deserialises to null and is skipped, the
                // same way a corrupt row is.
                if (value is not null) { list.Add(value); }
            }
            catch (JsonException)
            {
                // A corrupt row is skipped, not propagated: the mirror is read-only and one
                // bad row must not drop the rest of the snapshot.
            }
        }
        return list;
    }

    /// <summary>
    /// Replace the temp keep-set with these ids, for the tombstone UPDATEs' NOT IN subselects.
    /// </summary>
    private static void KeepSet(SqliteTransaction tx, IEnumerable<string> ids)
    {
        // Temp tables live per connection, so the table is created once and reused. Its contents
        // are wiped on every call.
        Exec(tx, "CREATE TEMP TABLE IF NOT EXISTS spine_keep(id TEXT PRIMARY KEY)");
        Exec(tx, "DELETE FROM spine_keep");
        using (var ins = _conn!.CreateCommand())
        {
            ins.Transaction = tx;
            // INSERT OR IGNORE quietly drops a duplicate id instead of failing the whole spine
            // transaction.
            ins.CommandText = "INSERT OR IGNORE INTO spine_keep(id) VALUES(@id)";
            var p = ins.Parameters.Add("@id", SqliteType.Text);
            foreach (var id in ids)
            {
                p.Value = id;
                ins.ExecuteNonQuery();
            }
        }
    }

    private static void Upsert(SqliteTransaction tx, string sql, params (string name, object? value)[] args)
        => Exec(tx, sql, args);

    private static void Exec(SqliteTransaction tx, string sql, params (string name, object? value)[] args)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // A null value is bound as DBNull so SQLite stores NULL. Passing a C# null through
        // AddWithValue is not relied on.
        foreach (var (name, value) in args) { cmd.Parameters.AddWithValue(name, value ?? DBNull.Value); }
        cmd.ExecuteNonQuery();
    }

    private static string? GetMetaLocked(string key)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key=@k";
        cmd.Parameters.AddWithValue("@k", key);
        // Any non-text value, or a missing key, comes back as null.
        return cmd.ExecuteScalar() as string;
    }

    private static void SetMetaLocked(string key, string value)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = @"INSERT INTO meta(key, value) VALUES(@k, @v)
ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A change of boat identity, or of which boat is selected.
    /// </summary>
    internal enum BoatIdChange
    {
        /// <summary>Same boat, new id. Every boat-scoped row is re-keyed to the new id.</summary>
        Carry,

        /// <summary>A different boat is chosen. No rows are re-keyed — they hold the old
        /// boat's work.</summary>
        Switch,
    }
}
