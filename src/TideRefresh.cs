namespace SyneVan;

/// <summary>
/// Refreshes the saved tide list from WorldTides or NOAA, on request or automatically
/// when due, and tells open pages when it has.
/// </summary>
public static class TideRefresh
{
    /// <summary>How often the automatic check runs while the app is in use.</summary>
    private static readonly TimeSpan CheckGap = TimeSpan.FromMinutes(5);
    /// <summary>How long a failed automatic fetch keeps the next one back.</summary>
    private static readonly TimeSpan FailureGap = TimeSpan.FromMinutes(30);
    private static DateTime _nextCheck = DateTime.MinValue;
    private static DateTime _failedUntil = DateTime.MinValue;
    /// <summary>
    /// 1 while AutoIfDueAsync runs; swapped with Interlocked so overlapping calls return at once
    /// instead of fetching twice.
    /// </summary>
    private static int _running;

    /// <summary>Which source a refresh fetches tides from.</summary>
    public enum Source { None, WorldTides, Noaa }

    /// <summary>Whether a fetch saved anything, and the message to show.</summary>
    public class Outcome
    {
        public bool Fetched { get; init; }
        public string Message { get; init; } = "";
    }

    /// <summary>Raised after a fetch has saved new tides.</summary>
    public static event System.Action? Changed;

    /// <summary>
    /// Fetch WorldTides extremes (and heights) for the configured place and window.
    /// Needs a key; with no place chosen it uses the current position fix.
    /// Recent fetches of the same place are not repeated, to save credits.
    /// </summary>
    public static async Task<Outcome> WorldTidesAsync(bool placeJustChanged = false)
    {
        var key = AppSettings.WorldTidesApiKey;
        var config = WatchSystemConfig.LoadFromPreferences();
        if (string.IsNullOrWhiteSpace(key))
            return new() { Message = "Enter a WorldTides API key first." };
        // Only when following the current position; a chosen place or race port ignores the fix.
        if (!config.HasTidesLocation && config.EffectiveLocationSource == "here" &&
            await LocationService.RefreshFixAsync())
        {
            // A fresh fix changes where the tides are fetched for.
            config = WatchSystemConfig.LoadFromPreferences();
        }
        if (config.TidesLatitude == 0 && config.TidesLongitude == 0)
            return new() { Message = "No location yet — wait for a GPS fix, set your region above, or choose a place on the Tides page." };
        // A chosen place or a just-changed place is passed as a place change, which TideFetchLimit
        // may let through sooner.
        if (TideFetchLimit.NextAllowed(
                AppSettings.WorldTidesLastFetchAt, AppSettings.WorldTidesLastFetchLat,
                AppSettings.WorldTidesLastFetchLon, DateTime.Now,
                config.TidesLatitude, config.TidesLongitude,
                placeJustChanged || config.HasTidesLocation) is { } next)
        {
            // This place was fetched recently; fetching it again would spend
            // WorldTides credits for nothing.
            return new()
            {
                Message = $"Fetched {TideInfo.Span(DateTime.Now - AppSettings.WorldTidesLastFetchAt!.Value)} ago. " +
                    $"To save your WorldTides credits you can refresh again after {TimeFormat.Short(next)}, " +
                    $"or sooner if the location changes. The tides on the Tides page are still good."
            };
        }
        var (from, to) = TideWindow.FetchWindow(DateTime.Now, config.RaceDate, config.DurationHours);
        var r = await WorldTidesService.FetchAsync(config.TidesLatitude, config.TidesLongitude, key, from, to);
        if (!r.Ok)
            return new() { Message = $"Couldn't refresh: {r.Error}" };
        if (r.Entries.Count == 0)
            return new() { Message = "WorldTides returned no extremes for that window." };
        // Stored and shown tides are trimmed the same way, keeping the last extreme before now so
        // IsRising and HeightNowM have a previous extreme.
        var stored = TideWindow.FutureWithLastPast(r.Entries, DateTime.Now);
        FileManager.SaveTides(stored);
        // Heights from the same fetch, trimmed to the list's own span (last
        // past point kept for the spline).
        FileManager.SaveTideHeights(r.Heights?.From(stored.Count > 0 ? stored[0].Time : DateTime.Now));
        // The fetch is noted only after saving succeeds; a failed fetch does not use up the
        // throttle for this place.
        AppSettings.NoteWorldTidesFetch(DateTime.Now, config.TidesLatitude, config.TidesLongitude);
        AppSettings.NoteTidesFetched(DateTime.Now);
        RaiseChanged();
        return new() { Fetched = true, Message = $"Loaded {stored.Count} tide entries from WorldTides for {TideLocationLabel.Describe(config)}." };
    }

    /// <summary>See <see cref="Changed"/>. Called by the fetches themselves.</summary>
    private static void RaiseChanged()
    {
        // A subscriber's exception is logged and swallowed so it cannot make a fetch that
        // succeeded report as failed.
        try { Changed?.Invoke(); }
        catch (Exception ex) { CrashLog.Record("Tides changed", ex); }
    }

    /// <summary>
    /// Refresh the saved tides on its own when they need it: at most once per
    /// <see cref="CheckGap"/> unless the app was just opened, never while a recent
    /// failure holds it back, and only with internet access.
    /// </summary>
    public static async Task AutoIfDueAsync(bool appOpened = false)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            var now = DateTime.Now;
            if (now < _failedUntil) return;         // a recent fetch failed
            // CheckGap throttles the app being in use — but not its being opened.
            if (!appOpened && now < _nextCheck) return;
            // Set before the connectivity and source checks, so an offline or unconfigured app
            // still waits a full CheckGap.
            _nextCheck = now + CheckGap;            // checks happen regardless
            // Without internet access the fetch could only fail.
            if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
                return;

            var config = WatchSystemConfig.LoadFromPreferences();
            var stored = FileManager.LoadTides();
            var source = Pick(config, stored);

            if (source == Source.None) return;
            if (!TideFetchLimit.AutoRefreshNeeded(stored, now,
                    config.TidesLatitude, config.TidesLongitude,
                    source == Source.WorldTides, AppSettings.TidesLastFetchAt,
                    appOpened,
                    config.HasTidesLocation)) return;

            // Manual fetches do not touch _failedUntil; only automatic ones back off.
            Outcome r = source == Source.WorldTides
                ? await WorldTidesAsync() : await NoaaAsync();
            // Quiet — nobody is watching this — but remembered, so the next
            // automatic pass waits.
            if (!r.Fetched) _failedUntil = DateTime.Now + FailureGap;
        }
        catch (Exception ex)
        {
            _failedUntil = DateTime.Now + FailureGap;
            CrashLog.Record("Tides (automatic update)", ex);
        }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    /// <summary>
    /// Fetch NOAA predictions for the configured station and window. NOAA gives
    /// no height curve, so the saved one is cleared.
    /// </summary>
    public static async Task<Outcome> NoaaAsync()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        var station = config.TidesStationId?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(station))
            return new() { Message = "Enter a station ID first." };
        var (from, to) = TideWindow.FetchWindow(DateTime.Now, config.RaceDate, config.DurationHours);
        var r = await NoaaTideService.FetchAsync(station, from, to);
        if (!r.Ok) return new() { Message = $"Couldn't refresh: {r.Error}" };
        if (r.Entries.Count == 0) return new() { Message = "NOAA returned no predictions for that window." };
        var stored = TideWindow.FutureWithLastPast(r.Entries, DateTime.Now);
        FileManager.SaveTides(stored);
        // Any WorldTides curve saved earlier would disagree with NOAA extremes, so it is removed.
        FileManager.SaveTideHeights(null);
        AppSettings.NoteTidesFetched(DateTime.Now);
        RaiseChanged();
        return new() { Fetched = true, Message = $"Loaded {stored.Count} tide entries from NOAA." };
    }

    /// <summary>
    /// Which source to refresh from: the one the saved tides came from, when it can
    /// still be used; otherwise NOAA for the US / Canada / Caribbean region when a
    /// station is set, and WorldTides when a key is set.
    /// </summary>
    internal static Source Pick(WatchSystemConfig config, IReadOnlyList<TideEntry> stored)
    {
        var hasKey = !string.IsNullOrWhiteSpace(AppSettings.WorldTidesApiKey);
        var hasStation = !string.IsNullOrWhiteSpace(config.TidesStationId);

        // The source of the saved tides comes first.
        var lastSource = stored.LastOrDefault(t => t.Source != null)?.Source ?? "";
        if (lastSource.StartsWith("NOAA", StringComparison.Ordinal) && hasStation) return Source.Noaa;
        if (lastSource.StartsWith("WorldTides", StringComparison.Ordinal) && hasKey) return Source.WorldTides;

        // Nothing to refresh from.
        if (config.TideRegion == TideRegion.NotSet) return Source.None;

        // In that region without a station, a key still allows WorldTides below.
        if (config.TideRegion == TideRegion.UsCanadaCaribbean && hasStation)
            return Source.Noaa;

        if (!hasKey) return Source.None;
        return Source.WorldTides;
    }
}
