namespace SyneVan;

/// <summary>
/// Entry point for pushing the boat config to the Garmin watch.
/// Every screen that calls <see cref="PushAsync(System.Collections.Generic.List{WatchShift}, WatchSystemConfig, System.Collections.Generic.IEnumerable{CrewMember}, Guid?)"/>
/// reaches the watch through the transport registered here.
/// </summary>
public static class WatchSyncBridge
{
    /// <summary>
    /// Null until UseTransport runs; every entry point checks for null before using it.
    /// </summary>
    private static IWatchSyncTransport? _transport;

    // Sync-in-progress: a counter, not a flag — nested syncs each enter and
    // leave, and a single bool would let the first to finish end the other.
    private static int _syncDepth;

    /// <summary>
    /// Fires when a Garmin send is attempted (entering or leaving flight),
    /// so the phone-UI sync indicators can refresh.
    /// </summary>
    public static event Action? SyncAttempted;

    /// <summary>Install the platform transport. Call once from the platform bootstrap.</summary>
    public static void UseTransport(IWatchSyncTransport transport) => _transport = transport;

    /// <summary>
    /// False when no transport is registered as well as when the transport reports unavailable.
    /// </summary>
    public static bool IsAvailable => _transport?.IsAvailable == true;

    /// <summary>True when the registered transport supports manual device
    /// selection.</summary>
    public static bool CanChooseDevice => _transport?.CanChooseDevice == true;

    /// <summary>The persisted Garmin device summary, or null when no device
    /// is chosen or no transport is registered.</summary>
    public static string? DeviceSummary => _transport?.DeviceSummary;

    /// <summary>
    /// Raised when the chosen watch device changes.
    /// </summary>
    public static event Action? DeviceChanged;

    /// <summary>Forward the platform transport's device-changed notice to
    /// subscribers.</summary>
    public static void NoteDeviceChanged()
    {
        try { DeviceChanged?.Invoke(); }
        catch
        {
            // A subscriber failure must not kill the caller.
        }
    }

    /// <summary>Show the platform device-picker. Returns the chosen device
    /// summary, or null on cancel / no transport.</summary>
    public static Task<string?> ChooseDeviceAsync() =>
        _transport?.ChooseDeviceAsync() ?? Task.FromResult<string?>(null);

    /// <summary>
    /// True while a Garmin send is in flight. Read atomically: the UI thread
    /// reads it while a background task may be writing it.
    /// </summary>
    public static bool IsSyncInProgress => Volatile.Read(in _syncDepth) > 0;

    /// <summary>
    /// Raises SyncAttempted only on the 0→1 step, so a nested sync does not notify the UI a second
    /// time.
    /// </summary>
    private static void EnterSync()
    {
        if (Interlocked.Increment(ref _syncDepth) == 1)
        {
            try { SyncAttempted?.Invoke(); }
            catch
            {
                // Weak-handler purge — must not kill the caller.
            }
        }
    }

    private static void ExitSync()
    {
        // Only the last exit, back to 0, reports the end of the sync, so an outer sync stays
        // marked as in flight until it finishes.
        if (Interlocked.Decrement(ref _syncDepth) == 0)
        {
            try { SyncAttempted?.Invoke(); }
            catch
            {
                // Weak-handler purge — must not kill the caller.
            }
        }
    }

    /// <summary>
    /// Build the payload and push it. Returns a non-success <see cref="WatchSyncResult"/>
    /// when no transport is registered — callers need not check
    /// availability first, though they may to gate a settings row.
    /// </summary>
    public static Task<WatchSyncResult> PushAsync(
        List<WatchShift> schedule, WatchSystemConfig config, IEnumerable<CrewMember> crew, Guid? myCrewId) =>
        PushAsync(WatchSyncBuilder.Build(schedule, config, crew, myCrewId,
            competitors: FileManager.LoadCompetitors(), boatName: AppSettings.BoatName, ourBoatRatingType: AppSettings.OurBoatRatingType, ourBoatRating: AppSettings.OurBoatRating));

    public static async Task<WatchSyncResult> PushAsync(WatchSyncPayload payload)
    {
        // Read once into a local so a concurrent UseTransport cannot swap the transport part-way
        // through this push.
        var transport = _transport;
        if (transport == null)
            return WatchSyncResult.NotSupported("No Garmin transport registered on this platform.");

        // Hooked on the first push, so the timeout marker can later be cleared by watch reports.
        EnsureWatchActivitySubscription();

        // Stamp every attempt, success or failure.
        _lastAttemptAt = DateTime.Now;

        // EnterSync and ExitSync pair in try/finally, so a thrown push cannot leave the depth
        // counter raised.
        EnterSync();
        WatchSyncResult result;
        try
        {
            result = await AttemptPushAsync(transport, payload);
        }
        finally
        {
            ExitSync();
        }

        // A failed send leaves the outstanding marker with its reason; a
        // successful one clears it.
        AppSettings.WatchSyncOutstanding = !result.Ok;
        // A failure with no message still records a non-empty reason.
        AppSettings.WatchSyncOutstandingReason =
            result.Ok ? "" : result.Message ?? "no device responded";

        // Raised after the outstanding flags are written, so refreshed indicators see the new
        // state.
        try { SyncAttempted?.Invoke(); }
        catch
        {
            // Weak-handler purge — must not kill the caller.
        }

        return result;
    }

    /// <summary>
    /// A confirmation that arrives after a send timed out: clear the
    /// timed-out marker.
    /// </summary>
    public static void NoteLateArrival(WatchSyncResult result)
    {
        // Only a successful late confirmation clears the marker, and only a marker set by a
        // timeout; other failure reasons stay.
        if (!result.Ok) return;
        if (AppSettings.WatchSyncOutstandingReason != WatchSyncResult.SendTimeoutMessage) return;

        AppSettings.WatchSyncOutstanding = false;
        AppSettings.WatchSyncOutstandingReason = "";
        try { SyncAttempted?.Invoke(); }
        catch
        {
            // Weak-handler purge — must not kill the caller.
        }
    }

    /// <summary>
    /// Wall-clock of the last sync <b>attempt</b> — set on every push through
    /// <see cref="PushAsync(WatchSyncPayload)"/> that reaches a transport.
    /// </summary>
    private static DateTime? _lastAttemptAt;

    private static bool _watchingForConfirmation;

    private static void EnsureWatchActivitySubscription()
    {
        // Not locked: two first pushes racing here could both subscribe, and
        // OnWatchActivityAfterTimeout would then run twice per report.
        if (_watchingForConfirmation) return;
        _watchingForConfirmation = true;

        // A report from the watch proves it can be reached again.
        BoatServer.WatchReportApplied += OnWatchActivityAfterTimeout;
    }

    private static void OnWatchActivityAfterTimeout()
    {
        try
        {
            if (AppSettings.WatchSyncOutstandingReason !=
                WatchSyncResult.SendTimeoutMessage) return;

            // Clear the timed-out marker only when the watch reported at or
            // after our last attempt.
            if (_lastAttemptAt is not { } attempt ||
                AppSettings.WatchBatteryReportedAt is not { } report ||
                report < attempt) return;

            AppSettings.WatchSyncOutstanding = false;
            AppSettings.WatchSyncOutstandingReason = "";
            try { SyncAttempted?.Invoke(); }
            catch
            {
                // Weak-handler purge — must not kill the caller.
            }
        }
        catch
        {
            // The handler must never throw into the event source.
        }
    }

    private static async Task<WatchSyncResult> AttemptPushAsync(
        IWatchSyncTransport transport, WatchSyncPayload payload)
    {
        // Returned only if the loop never runs, which cannot happen; each pass replaces it.
        WatchSyncResult result = WatchSyncResult.Fail("Nothing sent.");
        try
        {
            while (true)
            {
                result = await transport.PushAsync(payload.ToJson());
                // While the payload is too large, halve the shifts and retry.
                if (result.Ok || !IsTooLarge(result.Message)) return result;
                // Keeps the first half of the shifts. With 40 shifts, the sends go at 40, 20 and
                // 10; after that 10/2 = 5 is under 8, so the last TOO_LARGE result is returned.
                var keep = payload.Shifts.Count / 2;
                if (keep < 8) return result;
                // This changes the caller's payload in place, so ResyncAsync's shift count is the
                // number actually sent.
                payload.Shifts.RemoveRange(keep, payload.Shifts.Count - keep);
            }
        }
        catch (Exception ex)
        {
            // A transport exception comes back as a Fail result; PushAsync then records it as the
            // outstanding reason.
            return WatchSyncResult.Fail(ex.Message);
        }
    }

    private static bool IsTooLarge(string? message) =>
        message?.Contains("TOO_LARGE", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>The watch→phone return channel's last recorded open diagnostic,
    /// or null when there is none.</summary>
    public static string? LastChannelError => _transport?.LastChannelError;

    /// <summary>
    /// Open the watch→phone return channel on its own (no payload push).
    /// Never throws.
    /// </summary>
    public static async Task EnsureReturnChannelOpenAsync()
    {
        var transport = _transport;
        if (transport == null) return;
        try { await transport.OpenAsync(); }
        catch (Exception)
        {
            // Best-effort channel open — the diagnostic surfaces via
            // LastChannelError.
        }
    }

    /// <summary>
    /// Force-sync the current boat config from disk. Returns the push result
    /// and how many shifts the pushed payload carried.
    /// </summary>
    public static async Task<(WatchSyncResult Result, int Shifts)> ResyncAsync()
    {
        // Checked before EnterSync, so an unsupported platform never raises SyncAttempted.
        if (_transport == null)
            return (WatchSyncResult.NotSupported("No Garmin transport registered on this platform."), 0);
        // The outer EnterSync covers the channel-open delay as well; the inner PushAsync nests
        // inside it and does not fire a second start notice.
        EnterSync();
        try
        {
            // Open the return channel first, then push.
            await OpenReturnChannelAsync();

            // Built after the grace delay, so the payload reflects disk state at send time.
            var payload = BuildPayloadFromDisk();
            var result = await PushAsync(payload);
            return (result, payload.Shifts.Count);
        }
        finally
        {
            ExitSync();
        }
    }

    /// <summary>
    /// Grace period after opening the watch→phone return channel before
    /// pushing fresh data.
    /// </summary>
    private static readonly TimeSpan ReturnChannelGrace = TimeSpan.FromSeconds(2);

    private static async Task OpenReturnChannelAsync()
    {
        var transport = _transport;
        if (transport == null) return;
        try
        {
            await transport.OpenAsync();
            // Skipped when OpenAsync throws; the push then goes ahead at once.
            await Task.Delay(ReturnChannelGrace);
        }
        catch (Exception)
        {
            // Open failures are non-fatal.
        }
    }

    /// <summary>
    /// Build the exact payload we'd send, from what's already on disk.
    /// </summary>
    public static WatchSyncPayload BuildPayloadFromDisk()
    {
        var schedule = FileManager.LoadSchedule();
        var config = WatchSystemConfig.LoadFromPreferences();
        var ourCrew = FileManager.LoadRaceCrew();
        // Race crew come first, ahead of all known crew; duplicates are not removed here.
        var all = ourCrew.Concat(FileManager.LoadAllKnownCrew());
        var now = BoatClock.Now(config);

        // Expand the event timeline within the shared reminder window.
        var (windowFrom, windowTo) = WatchNotifications.ReminderWindow(schedule, config);
        var reminders = WatchQueue.ExpandReminders(
            config.Reminders, windowFrom, windowTo,
            config.EffectiveLatitude, config.EffectiveLongitude,
            config.GunAt);
        reminders.AddRange(WatchQueue.ExpandCrewReminders(
            ourCrew, windowFrom, windowTo,
            config.EffectiveLatitude, config.EffectiveLongitude,
            gunAt: config.GunAt));
        // Sky and tide events are added after this step, so the sleep-aware filter is not applied
        // to them.
        var scheduled = WatchNotifications.SleepAwareReminders(reminders, schedule, config, AppSettings.MyCrewId);

        // Light/daylight events inside the same window.
        scheduled.AddRange(WatchQueue.ExpandSkyEvents(
            now, windowFrom,
            config.EffectiveLatitude, config.EffectiveLongitude));

        // Tide events into the same push.
        scheduled.AddRange(WatchQueue.ExpandTideEvents(
            FileManager.LoadTides(), windowFrom, windowTo));

        // Drops events already in the past; sky events start from windowFrom, which may lie before
        // now.
        var upcoming = scheduled.Where(e => e.At >= now).ToList();

        return WatchSyncBuilder.Build(schedule, config, all, AppSettings.MyCrewId, upcoming, FileManager.LoadCompetitors(), AppSettings.BoatName, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating);
    }

    /// <summary>
    /// Open the watch→phone return channel and push the current boat state in
    /// one shot. Best-effort — failures are silent at this entry point.
    /// </summary>
    public static async Task PushFromDiskAsync()
    {
        // As in ResyncAsync, no sync notice fires without a transport.
        if (_transport == null) return;
        EnterSync();
        try
        {
            // Open before push so the return channel is listening when the watch replies.
            await OpenReturnChannelAsync();
            await PushAsync(BuildPayloadFromDisk());
        }
        catch (Exception)
        {
            // Failures are silent here.
        }
        finally
        {
            ExitSync();
        }
    }
}
