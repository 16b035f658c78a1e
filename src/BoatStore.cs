using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;

namespace SyneVan;

// The boat's own particulars, kept in the boat_detail table: one row per boat, keyed by
// boat_id. Reads come from memory, which is warmed from the row the first time anything
// asks for it. Every write goes through a transaction, stamps updated_at, marks the change
// 'me', and mirrors the value into Preferences so readers of Preferences keep working.
//
// The database row is the record; when the database is unavailable, Preferences still
// carry the values.
internal static class BoatStore
{
    /// <summary>
    /// In-memory copy of one boat's fields. Update never edits the cached instance; it clones,
    /// mutates the clone and swaps the reference, so a Settings already handed to a reader does not
    /// change under it.
    /// </summary>
    internal sealed class Settings
    {
        public string Name { get; set; } = "";
        public string SailNumber { get; set; } = "";
        public string Class { get; set; } = "";
        public string Mmsi { get; set; } = "";
        public string Flag { get; set; } = "";
        public string BoatType { get; set; } = "";
        public double LengthMetres { get; set; }
        public string HomePort { get; set; } = "";
        public double MastHeightMetres { get; set; }

        public double Rating { get; set; }
        public int RatingType { get; set; }

        public string PhotoPath { get; set; } = "";
        public string Website { get; set; } = "";
        public string Instagram { get; set; } = "";
        public string Facebook { get; set; } = "";
        public string Twitter { get; set; } = "";
        public string YouTube { get; set; } = "";
        public string WhatsAppGroupLink { get; set; } = "";

        public double FinishSpeedKnots { get; set; }
        public bool UseFinishSpeed { get; set; }
        public double SightHeelDegrees { get; set; }

        public string WeatherModel { get; set; } = "";

        // crew_id of the current owner. Empty means nobody has claimed the boat yet.
        public string OwnerCrewId { get; set; } = "";

        /// <summary>
        /// A shallow copy is enough because every member is a string, number or bool.
        /// </summary>
        internal Settings Clone() => (Settings)MemberwiseClone();
    }

    // One field of the boat: its column, its Preferences key, how to move it to and from a
    // row, and its in-memory default.
    private abstract class Col(string column, string prefKey)
    {
        public string Column { get; } = column;
        public string PrefKey { get; } = prefKey;
        /// <summary>
        /// Compares through Value, so a null string and an empty string count as the same and a
        /// bool compares as 1 or 0.
        /// </summary>
        public bool Same(Settings a, Settings b) => Equals(Value(a), Value(b));
        public abstract string SqlType { get; }
        public abstract object? Value(Settings s);
        public abstract void FromRow(Settings s, SqliteDataReader reader, int ordinal);
        public abstract void FromPrefs(Settings s);
        public abstract void ToPrefs(Settings s);
        public abstract void ApplyDefault(Settings s);
    }

    private sealed class StrCol(string column, string prefKey,
        Func<Settings, string> get, Action<Settings, string> set, string @default = "")
        : Col(column, prefKey)
    {
        private readonly Func<Settings, string> _get = get;
        private readonly Action<Settings, string> _set = set;
        private readonly string _default = @default;

        public override string SqlType => "TEXT NULL";
        /// <summary>
        /// A null string is stored as an empty string, never as SQL NULL.
        /// </summary>
        public override object? Value(Settings s) => _get(s) ?? "";
        public override void FromRow(Settings s, SqliteDataReader r, int i) =>
            _set(s, r.IsDBNull(i) ? _default : r.GetString(i));
        public override void FromPrefs(Settings s) => _set(s, Preferences.Get(PrefKey, _default));
        public override void ToPrefs(Settings s) => Preferences.Set(PrefKey, _get(s) ?? "");
        public override void ApplyDefault(Settings s) => _set(s, _default);
    }

    private sealed class DblCol(string column, string prefKey,
        Func<Settings, double> get, Action<Settings, double> set, double @default = 0)
        : Col(column, prefKey)
    {
        private readonly Func<Settings, double> _get = get;
        private readonly Action<Settings, double> _set = set;
        private readonly double _default = @default;

        public override string SqlType => "REAL NULL";
        public override object? Value(Settings s) => _get(s);
        public override void FromRow(Settings s, SqliteDataReader r, int i) =>
            _set(s, r.IsDBNull(i) ? _default : r.GetDouble(i));
        public override void FromPrefs(Settings s) => _set(s, Preferences.Get(PrefKey, _default));
        public override void ToPrefs(Settings s) => Preferences.Set(PrefKey, _get(s));
        public override void ApplyDefault(Settings s) => _set(s, _default);
    }

    private sealed class IntCol(string column, string prefKey,
        Func<Settings, int> get, Action<Settings, int> set, int @default = 0)
        : Col(column, prefKey)
    {
        private readonly Func<Settings, int> _get = get;
        private readonly Action<Settings, int> _set = set;
        private readonly int _default = @default;

        public override string SqlType => "INTEGER NULL";
        public override object? Value(Settings s) => _get(s);
        public override void FromRow(Settings s, SqliteDataReader r, int i) =>
            _set(s, r.IsDBNull(i) ? _default : (int)r.GetInt64(i));
        public override void FromPrefs(Settings s) => _set(s, Preferences.Get(PrefKey, _default));
        public override void ToPrefs(Settings s) => Preferences.Set(PrefKey, _get(s));
        public override void ApplyDefault(Settings s) => _set(s, _default);
    }

    private sealed class BoolCol(string column, string prefKey,
        Func<Settings, bool> get, Action<Settings, bool> set, bool @default = false)
        : Col(column, prefKey)
    {
        private readonly Func<Settings, bool> _get = get;
        private readonly Action<Settings, bool> _set = set;
        private readonly bool _default = @default;

        public override string SqlType => "INTEGER NULL";
        /// <summary>
        /// Stored as 1 or 0; on read any non-zero value counts as true.
        /// </summary>
        public override object? Value(Settings s) => _get(s) ? 1 : 0;
        public override void FromRow(Settings s, SqliteDataReader r, int i) =>
            _set(s, r.IsDBNull(i) ? _default : r.GetInt64(i) != 0);
        public override void FromPrefs(Settings s) => _set(s, Preferences.Get(PrefKey, _default));
        public override void ToPrefs(Settings s) => Preferences.Set(PrefKey, _get(s));
        public override void ApplyDefault(Settings s) => _set(s, _default);
    }

    private static readonly List<Col> Columns =
    [
        new StrCol("name",              "BoatName",                       s => s.Name,                (s, v) => s.Name = v),
        new StrCol("sail_number",       "BoatRegistration",               s => s.SailNumber,          (s, v) => s.SailNumber = v),
        new StrCol("class",             "BoatClass",                      s => s.Class,               (s, v) => s.Class = v),
        new StrCol("mmsi",              "BoatMmsi",                       s => s.Mmsi,                (s, v) => s.Mmsi = v),
        new StrCol("flag",              "BoatFlag",                       s => s.Flag,                (s, v) => s.Flag = v),
        new StrCol("boat_type",         "BoatType",                       s => s.BoatType,            (s, v) => s.BoatType = v),
        new DblCol("length_m",          "BoatLengthMeters",               s => s.LengthMetres,        (s, v) => s.LengthMetres = v),
        new StrCol("home_port",         "HomePort",                       s => s.HomePort,            (s, v) => s.HomePort = v),
        new DblCol("mast_height_m",     "BoatMastHeightMeters",           s => s.MastHeightMetres,    (s, v) => s.MastHeightMetres = v),
        new DblCol("our_rating",        "BoatRating",                     s => s.Rating,              (s, v) => s.Rating = v),
        new IntCol("our_rating_type",   "BoatRatingType",                 s => s.RatingType,          (s, v) => s.RatingType = v),
        new StrCol("photo_path",        "BoatPhotoPath",                  s => s.PhotoPath,           (s, v) => s.PhotoPath = v),
        new StrCol("website",           "BoatWebsite",                    s => s.Website,             (s, v) => s.Website = v),
        new StrCol("instagram",         "BoatInstagram",                  s => s.Instagram,           (s, v) => s.Instagram = v),
        new StrCol("facebook",          "BoatFacebook",                   s => s.Facebook,            (s, v) => s.Facebook = v),
        new StrCol("x_handle",          "BoatTwitter",                    s => s.Twitter,             (s, v) => s.Twitter = v),
        new StrCol("youtube",           "BoatYouTube",                    s => s.YouTube,             (s, v) => s.YouTube = v),
        new StrCol("whatsapp_link",     "BoatWhatsAppGroupLink",          s => s.WhatsAppGroupLink,   (s, v) => s.WhatsAppGroupLink = v),
        new DblCol("finish_speed_knots","FinishSpeedKnots",               s => s.FinishSpeedKnots,    (s, v) => s.FinishSpeedKnots = v, 6),
        new BoolCol("use_finish_speed", "UseFinishSpeed",                 s => s.UseFinishSpeed,      (s, v) => s.UseFinishSpeed = v, true),
        new DblCol("sight_heel_degrees","SightHeelDegrees",               s => s.SightHeelDegrees,    (s, v) => s.SightHeelDegrees = v),
        new StrCol("weather_model",     "WeatherModel",                   s => s.WeatherModel,        (s, v) => s.WeatherModel = v, "best_match"),
        new StrCol("owner_crew_id",     "BoatOwnerCrewId",                s => s.OwnerCrewId,         (s, v) => s.OwnerCrewId = v),
    ];

    private const string Table = "boat_detail";
    private static readonly object CacheGate = new();
    /// <summary>
    /// Per thread, so only a re-entrant read on the loading thread falls back to Preferences; other
    /// threads still load normally.
    /// </summary>
    [ThreadStatic] private static bool _loading;
    private static Settings? _cache;

    // A read that re-enters while the row is still loading on this thread is answered from
    // Preferences instead of recursing.
    internal static Settings Current
    {
        get
        {
            // No lock on this path. Two threads that find the cache empty at once may both load,
            // and only a load that finds the cache still empty is stored.
            var s = Volatile.Read(ref _cache);
            if (s is not null) return s;
            // Guards against Load calling back into Current, for example through LocalStore, and
            // recursing without end.
            if (_loading) return FromPreferences();

            _loading = true;
            try
            {
                var loaded = Load();
                return Interlocked.CompareExchange(ref _cache, loaded, null) ?? loaded;
            }
            finally { _loading = false; }
        }
    }

    // Prefer the row and mirror it to Preferences; fall back to Preferences when no row
    // could be read.
    private static Settings Load()
    {
        var settings = new Settings();
        var read = false;
        LocalStore.TryQuery(c =>
        {
            read = ReadRow(c, settings);
        });

        // A row was found, so the database wins over whatever Preferences held.
        if (read)
        {
            // Keep the Preferences mirror in step with the database.
            WritePreferences(settings);
            return settings;
        }

        // No row: migrate once from Preferences.
        foreach (var c in Columns)
            c.FromPrefs(settings);
        // Writes the row without rewriting Preferences, which were the source of these values.
        // Example: a first run after an upgrade copies BoatName and the other keys into a new row.
        Persist(settings, null, toPreferences: false);
        return settings;
    }

    private static Settings FromPreferences()
    {
        var settings = new Settings();
        foreach (var c in Columns)
            c.FromPrefs(settings);
        return settings;
    }

    // A boat with nothing written yet, built from each column's default.
    internal static Settings Defaults()
    {
        var settings = new Settings();
        foreach (var c in Columns)
            c.ApplyDefault(settings);
        return settings;
    }

    // Every boat this device keeps that is not deleted. Rows without a valid boat_id are
    // skipped. Returns whether the query ran.
    internal static bool TryListBoats(out List<(Guid BoatId, Settings Settings)> boats)
    {
        var found = new List<(Guid, Settings)>();
        var read = LocalStore.TryQuery(c =>
        {
            var cols = string.Join(", ", Columns.Select(col => col.Column));
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"SELECT {cols}, boat_id FROM {Table} WHERE deleted=0";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // boat_id comes after the columns, at ordinal Columns.Count.
                if (r.IsDBNull(Columns.Count)) continue;
                if (!Guid.TryParse(r.GetString(Columns.Count), out var id)) continue;
                var settings = new Settings();
                for (var i = 0; i < Columns.Count; i++) Columns[i].FromRow(settings, r, i);
                found.Add((id, settings));
            }
        });
        boats = found;
        return read;
    }

    // Start a different boat: every field goes back to its default and only the name is
    // taken from the caller.
    internal static void ResetForNewBoat(string name)
    {
        lock (CacheGate)
        {
            var settings = Defaults();
            // A null name becomes an empty string and surrounding spaces are dropped.
            settings.Name = (name ?? "").Trim();
            // The cache is swapped before the write, so readers see the new boat even when the
            // database write fails.
            Volatile.Write(ref _cache, settings);
            Persist(settings, null, toPreferences: true);
        }
    }

    internal static void Update(Action<Settings> mutate)
    {
        lock (CacheGate)
        {
            // Runs under CacheGate, so concurrent Updates apply one after another and none is
            // lost. Current may load the row here while the lock is held.
            var current = Current;
            var next = current.Clone();
            mutate(next);

            Volatile.Write(ref _cache, next);
            // Passing the previous settings limits the Preferences writes to fields that changed.
            Persist(next, current);
        }

        // Called outside the lock so the sync hook never runs while CacheGate is held.
        CloudSync.NoteLocalChange();
    }

    private static void Persist(Settings settings, Settings? previous, bool toPreferences = true)
    {
        // A failed database write does not stop the Preferences mirror from being updated.
        LocalStore.TryWrite((conn, tx) => WriteRow(conn, tx, settings));

        if (!toPreferences) return;

        // Only fields that changed are written to Preferences, each on its own so one
        // failing field does not stop the others.
        foreach (var c in Columns)
            if (previous is null || !c.Same(previous, settings))
                try { c.ToPrefs(settings); } catch { /* a field that fails to save does not stop the rest */ }
    }

    private static void WritePreferences(Settings settings)
    {
        foreach (var c in Columns)
            try { c.ToPrefs(settings); } catch { /* a field that fails to save does not stop the rest */ }
    }

    /// <summary>
    /// The next read of Current loads the row again, for example after the boat scope changes.
    /// </summary>
    internal static void Invalidate() => Volatile.Write(ref _cache, null);

    // One row per boat, keyed by boat_id.
    internal static string CreateTableSql() =>
        $"""
        CREATE TABLE IF NOT EXISTS {Table}(
          boat_id    TEXT PRIMARY KEY,
          {string.Join(",\n  ", Columns.Select(c => $"{c.Column} {c.SqlType}"))},
          updated_at TEXT NOT NULL,
          source     TEXT NOT NULL DEFAULT 'me',
          deleted    INTEGER NOT NULL DEFAULT 0
        );
        """;

    // Moves the row from boat_id @o to @n; OR REPLACE drops any row already holding @n.
    internal static string MoveScopeSql() => "UPDATE OR REPLACE boat_detail SET boat_id=@n WHERE boat_id=@o";

    /// <summary>
    /// Soft delete: reads and lists skip the row, and a later WriteRow for the same boat_id sets
    /// deleted back to 0.
    /// </summary>
    internal static string DeleteScopeSql() => "UPDATE boat_detail SET deleted=1, updated_at=@t WHERE boat_id=@s AND deleted=0";

    private static bool ReadRow(SqliteConnection conn, Settings settings)
    {
        var withCols = string.Join(", ", Columns.Select(c => c.Column));
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"SELECT {withCols} FROM {Table} WHERE boat_id=@b AND deleted=0";
        cmd.Parameters.AddWithValue("@b", LocalStore.CurrentScopeId());
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return false;
        for (var i = 0; i < Columns.Count; i++)
            Columns[i].FromRow(settings, r, i);
        return true;
    }

    private static void WriteRow(SqliteConnection conn, SqliteTransaction tx, Settings settings)
    {
        var cols = string.Join(", ", Columns.Select(c => c.Column));
        var ph = string.Join(", ", Columns.Select((_, i) => "@p" + i));
        var update = string.Join(", ", Columns.Select(c => $"{c.Column}=excluded.{c.Column}"));

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            $"""
            INSERT INTO {Table}(boat_id, {cols}, updated_at, source, deleted)
            VALUES(@b, {ph}, @t, 'me', 0)
            ON CONFLICT(boat_id) DO UPDATE SET {update}, updated_at=excluded.updated_at, source='me', deleted=0
            """;
        cmd.Parameters.AddWithValue("@b", LocalStore.CurrentScopeId());
        cmd.Parameters.AddWithValue("@t", LocalStore.Stamp());
        for (var i = 0; i < Columns.Count; i++)
            cmd.Parameters.AddWithValue("@p" + i, Columns[i].Value(settings)!);
        cmd.ExecuteNonQuery();
    }
}
