/*
 * Lists GPS-ping legs as cards of competitors and lets the user log a boat's pass at the current
 * GPS position, then keeps polling the location so each pass can be resolved into a
 * handicap-corrected gap against our boat. Every change takes the same round trip: load the legs
 * from FileManager, change them, save, then Refresh rebuilds the LegRow and BoatRow models from
 * disk. One dispatcher timer runs PollAsync every ten seconds while some pass is unresolved.
 * OnAppearing, window resume and each new ping start it; disappearing, window stop, or finding
 * nothing unresolved stops it. Collapse and boats-shown state lives only in two in-memory sets
 * keyed by leg id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace SyneVan;

public partial class GpsPingPage : ContentPage
{
    /// <summary>
    /// Created on first need and then reused, so starting and stopping never stacks a second timer.
    /// </summary>
    IDispatcherTimer? pollTimer;
    /// <summary>
    /// The window whose Stopped and Resumed events are hooked, kept so the handlers come off the
    /// same window they were added to.
    /// </summary>
    Window? subscribedWindow;
    /// <summary>
    /// Re-entrancy guard: a tick that arrives while an earlier PollAsync is still awaiting a fix
    /// returns at once instead of overlapping.
    /// </summary>
    bool polling;
    /// <summary>
    /// Last successful fix and its local clock time, reused only when a caller passes maxAge to
    /// TryGetFixAsync.
    /// </summary>
    Location? lastFix;
    DateTime lastFixAt = DateTime.MinValue;

    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Shorter than PollInterval, so a single fix attempt gives up before the next tick is due.
    /// </summary>
    static readonly TimeSpan FixTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// A ping within this age of the last fix reuses it instead of asking the GPS again.
    /// </summary>
    static readonly TimeSpan FixFreshness = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Ids of legs the user collapsed; a leg missing from the set is shown expanded.
    /// </summary>
    readonly HashSet<Guid> _collapsedLegs = new();
    /// <summary>
    /// Inverted sense: a leg missing from this set has its boat list hidden, so legs loaded from
    /// disk start hidden.
    /// </summary>
    readonly HashSet<Guid> _boatsShownLegs = new();

    public GpsPingPage()
    {
        InitializeComponent();
        // Each leg is a card built in code (CreateLegCard).
        BindableLayout.SetItemTemplate(LegsList, new DataTemplate(CreateLegCard));
        FloatingAdd.Attach(this, AddLegButton, AddLegCard);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            Refresh();
            EnsurePolling();
            var window = Window;
            // Hooks only when the page's window differs from the one already hooked, so repeated
            // appearances don't add duplicate handlers.
            if (window is not null && subscribedWindow != window)
            {
                UnsubscribeWindow();
                subscribedWindow = window;
                window.Stopped += OnWindowStopped;
                window.Resumed += OnWindowResumed;
            }
        }
        catch (Exception ex)
        {
            // A failure while loading or refreshing is recorded and shown through the empty hint
            // rather than leaving the page broken.
            CrashLog.Record("GPS ping refresh", ex);
            EmptyHint.Text = "GPS ping couldn't load — see Settings ▸ Sharing ▸ LAST ERROR.";
            EmptyHint.IsVisible = true;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The timer is stopped but kept, so EnsurePolling can start the same instance again.
        pollTimer?.Stop();
        UnsubscribeWindow();
    }

    void OnWindowStopped(object? sender, EventArgs e) => pollTimer?.Stop();

    void OnWindowResumed(object? sender, EventArgs e)
    {
        try
        {
            EnsurePolling();
            // EnsurePolling starts the timer only when something is unresolved; in that case poll
            // at once instead of waiting a full interval after resume.
            if (pollTimer is { IsRunning: true })
                _ = PollAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("GPS ping resume", ex);
        }
    }

    void UnsubscribeWindow()
    {
        if (subscribedWindow is null)
            return;
        subscribedWindow.Stopped -= OnWindowStopped;
        subscribedWindow.Resumed -= OnWindowResumed;
        subscribedWindow = null;
    }

    // --- Polling ---

    void EnsurePolling()
    {
        var legs = FileManager.LoadGpsPingLegs();
        // Returns without building a timer when no pass is unresolved; a timer that is already
        // running is left for PollAsync to stop.
        if (!GpsPingLegs.Unresolved(legs).Any())
            return;
        pollTimer ??= BuildPollTimer();
        pollTimer.Start();
    }

    IDispatcherTimer BuildPollTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = PollInterval;
        timer.Tick += (_, _) => _ = PollAsync();
        return timer;
    }

    async Task PollAsync()
    {
        if (polling)
            return;
        polling = true;
        try
        {
            // With no fix, TryGetFixAsync has already set StatusHint; the timer keeps running and
            // the next tick tries again.
            var fix = await TryGetFixAsync();
            if (fix is null)
                return;

            StatusHint.IsVisible = false;
            // Stored as local time, matching the local PingedAt values and DateTime.Now used when
            // building rows.
            var moment = fix.Timestamp.LocalDateTime;
            // Legs are reloaded after the await, since a ping, removal or deletion may have
            // happened while the fix was pending.
            var legs = FileManager.LoadGpsPingLegs();
            var unresolved = GpsPingLegs.Unresolved(legs).ToList();
            if (unresolved.Count == 0)
            {
                pollTimer?.Stop();
                return;
            }

            // Every unresolved pass on every leg is updated with the same position and moment
            // before a single save.
            foreach (var pass in unresolved)
                GpsPingCalc.UpdateWithFix(pass, fix.Latitude, fix.Longitude, moment);

            FileManager.SaveGpsPingLegs(legs);
            Refresh();

            // Stops as soon as this fix has resolved the last open pass.
            if (!GpsPingLegs.Unresolved(legs).Any())
                pollTimer?.Stop();
        }
        finally
        {
            // Clears the guard on every exit, including the early returns and exceptions.
            polling = false;
        }
    }

    // GetLastKnownLocationAsync can't distinguish has-no-fix from permission-denied from
    // GPS-off, so tapping "Ping" on a switched-off phone would log a pass with no GPS data
    // and never resolve — with no feedback to tell you anything went wrong.
    async Task<Location?> TryGetFixAsync(TimeSpan? maxAge = null)
    {
        // With maxAge, a cached fix young enough is returned without touching permissions or the
        // GPS: a ping 6 s after a poll reuses that fix, one 12 s after fetches a new one.
        // PollAsync passes no maxAge, so polling always asks for a fresh fix.
        if (maxAge is { } limit && lastFix is not null && DateTime.Now - lastFixAt <= limit)
            return lastFix;
        try
        {
            var permission = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            // Any status other than Granted stops here with a hint, so callers only need to check
            // for null.
            if (permission != PermissionStatus.Granted)
            {
                StatusHint.Text = "Location permission needed for GPS ping.";
                StatusHint.IsVisible = true;
                return null;
            }

            // Best accuracy with an 8 s limit; a null result and a thrown exception both end as
            // null with a hint.
            var location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, FixTimeout));
            if (location is null)
            {
                StatusHint.Text = "No GPS fix — will keep trying.";
                StatusHint.IsVisible = true;
                return null;
            }
            // Only successful fixes are cached, so a failure never hides an earlier good one.
            lastFix = location;
            lastFixAt = DateTime.Now;
            return location;
        }
        catch (Exception ex)
        {
            StatusHint.Text = $"No GPS fix ({ex.GetType().Name}) — will keep trying.";
            StatusHint.IsVisible = true;
            return null;
        }
    }

    // --- Screen ---

    void Refresh()
    {
        // Newest leg first; every refresh reads the legs again from disk.
        var legs = FileManager.LoadGpsPingLegs().OrderByDescending(l => l.CreatedAt).ToList();
        EmptyHint.IsVisible = legs.Count == 0;
        AddLegButton.IsVisible = !AddLegCard.IsVisible;

        // The fleet and the start config are loaded once and shared by every leg row.
        var fleet = InRaceFleet();
        var config = WatchSystemConfig.LoadFromPreferences();
        var rows = legs.Select(l => BuildLegRow(l, fleet, config)).ToList();
        // Replacing the items source rebuilds every card through CreateLegCard.
        BindableLayout.SetItemsSource(LegsList, rows);
    }

    // Only boats pulled into the race fleet are compared; if none are picked, fall back
    // to the whole directory so the page still works.
    static List<Competitor> InRaceFleet()
    {
        var all = FileManager.LoadCompetitors();
        var selected = all.Where(c => c.InThisRace).ToList();
        return selected.Count > 0 ? selected : all;
    }

    LegRow BuildLegRow(GpsPingLeg leg, List<Competitor> fleet, WatchSystemConfig config)
    {
        // Our own rating and class start are read once and used for every boat in the leg.
        var ourType = AppSettings.OurBoatRatingType;
        var ourRating = AppSettings.OurBoatRating;
        var ourStart = config.StartForClass(AppSettings.BoatClass);

        // Boats are listed by rating, highest first.
        var boats = fleet
            .Select(c => BuildBoatRow(leg, c, config, ourType, ourRating, ourStart))
            .OrderByDescending(b => b.Rating)
            .ToList();

        // Pinged counts any pass on this leg; timed counts only boats that got a gap.
        int pingedCount = boats.Count(b => b.IsPinged);
        int timedCount = boats.Count(b => b.Gap is not null);
        // One pass in the Returning phase is enough to show the rounding message on the whole leg.
        string rounding = leg.Passes.Any(p => p.Phase == GpsPingPhase.Returning)
            ? "Mark rounding detected — timing our return."
            : "";

        return new LegRow
        {
            Id = leg.Id,
            Name = string.IsNullOrWhiteSpace(leg.Name) ? "Leg" : leg.Name,
            CreatedLabel = $"started {TimeFormat.Short(leg.CreatedAt)} · {pingedCount} of {boats.Count} pinged" +
                (timedCount > 0 ? $" · {timedCount} timed" : ""),
            RoundingText = rounding,
            NoCompetitors = boats.Count == 0,
            Boats = boats,
            Standings = BuildStandings(boats),
            IsCollapsed = _collapsedLegs.Contains(leg.Id),
            BoatsHidden = !_boatsShownLegs.Contains(leg.Id),
            HasUnresolved = leg.Passes.Any(p => !p.IsResolved)
        };
    }

    BoatRow BuildBoatRow(GpsPingLeg leg, Competitor c, WatchSystemConfig config,
        HandicapType ourType, double ourRating, DateTime ourStart)
    {
        // Null when this competitor has no pass on this leg.
        var pass = GpsPingLegs.PassFor(leg, c.Id);
        TimeSpan? gap = null;
        // A gap is computed only for a resolved pass with a ClosestAt time. Our rating, start and
        // the moment we came back closest to their spot go in alongside their rating, class start
        // and the moment they were pinged. A null result is shown below as before their start.
        if (pass is { IsResolved: true, ClosestAt: { } closest })
            gap = MarkPingCalc.DeltaVsUs(
                ourType, ourRating, ourStart, closest,
                c.Type, c.Rating, config.StartForClass(c.Class), pass.PingedAt);

        // Status is picked in order: not pinged, resolved, returning to the spot, sailing away
        // with a known distance, or still waiting for a first fix.
        string statusText;
        if (pass is null)
            statusText = "tap as they pass";
        else if (pass.IsResolved && pass.Elapsed is { } elapsed)
        {
            statusText = $"Passed at {TimeFormat.Short(pass.PingedAt)} — back there {HandicapCalc.FormatTimeSpan(elapsed)} later, within {DistanceText(pass.ClosestDistanceM)}";
            if (gap is null)
                statusText += " — before their start, can't compare";
        }
        else if (pass.Phase == GpsPingPhase.Returning)
            statusText = $"Passed at {TimeFormat.Short(pass.PingedAt)} — closing on their spot, {HandicapCalc.FormatTimeSpan(DateTime.Now - pass.PingedAt)} so far, closest {DistanceText(pass.ClosestDistanceM)} (needs {DistanceText(pass.ReturnRadiusM)})";
        else if (pass.LastDistanceM is { } dist)
            statusText = $"Passed at {TimeFormat.Short(pass.PingedAt)} — sailing away, now {DistanceText(dist)}";
        else
            statusText = $"Passed at {TimeFormat.Short(pass.PingedAt)} — waiting for a GPS fix…";

        var (rowBg, inkColor) = RowColors(gap);

        return new BoatRow
        {
            LegId = leg.Id,
            CompetitorId = c.Id,
            Name = c.Name,
            StatusText = statusText,
            GapText = gap is { } d ? DeltaText(d) : "",
            RowBg = rowBg,
            InkColor = inkColor,
            IsPinged = pass is not null,
            Rating = c.Rating,
            Gap = gap
        };
    }

    // Ranks the timed boats by their gap to us, with our own boat slotted in where the
    // gap turns non-negative.
    static List<StandingRow> BuildStandings(List<BoatRow> boats)
    {
        // Timed boats are sorted by gap, most negative first.
        var timed = boats.Where(b => b.Gap is not null).OrderBy(b => b.Gap!.Value).ToList();
        if (timed.Count == 0)
            return new List<StandingRow>();

        // Our slot is the first gap of zero or more. With gaps −2:00, −0:30 and +1:10, insertAt is
        // 2, giving ranks 1 and 2 to boats, 3 to us and 4 to the last boat. A boat level with us
        // ranks after us.
        int insertAt = timed.FindIndex(b => b.Gap!.Value >= TimeSpan.Zero);
        if (insertAt < 0)
            insertAt = timed.Count;

        var rows = new List<StandingRow>();
        int rank = 1;
        string usName = OurBoatName() + " (us)";
        for (int i = 0; i < timed.Count; i++)
        {
            if (i == insertAt)
            {
                rows.Add(new StandingRow { Text = $"{rank}. {usName}" });
                rank++;
            }
            rows.Add(new StandingRow { Text = $"{rank}. {timed[i].Name}", GapText = DeltaText(timed[i].Gap!.Value) });
            rank++;
        }
        // When every gap is negative the loop never reaches insertAt, so we are appended last.
        if (insertAt == timed.Count)
            rows.Add(new StandingRow { Text = $"{rank}. {usName}" });
        return rows;
    }

    static string OurBoatName() =>
        string.IsNullOrWhiteSpace(AppSettings.BoatName) ? "Us" : AppSettings.BoatName;

    // "+06:13" / "−01:05" vs-us gap. Signed explicitly (not the unsigned
    // FormatTimeSpan, which strips the sign and would render a -1:05 gap
    // identically to a +1:05 one).
    static string DeltaText(TimeSpan delta) =>
        delta == TimeSpan.Zero
            ? "level"
            : (delta > TimeSpan.Zero ? "+" : "−") + HandicapCalc.FormatTimeSpan(delta < TimeSpan.Zero ? -delta : delta);

    static (Color rowBg, Color inkColor) RowColors(TimeSpan? delta)
    {
        // No gap gives neutral colours, zero or positive the done colours, and negative the fixed
        // pale red with dark ink.
        if (delta is null)
            return (
                (Color)Application.Current!.Resources["BrandSurfaceAlt"],
                (Color)Application.Current!.Resources["BrandOffWhite"]);
        if (delta.Value >= TimeSpan.Zero)
            return (
                (Color)Application.Current!.Resources["BrandDoneBg"],
                (Color)Application.Current!.Resources["BrandDoneInk"]);
        return (
            Color.FromArgb("#F7D9D9"),
            Color.FromArgb("#0A1E33"));
    }

    /// <summary>
    /// A missing distance shows a dash; metres are converted to nautical miles before formatting.
    /// </summary>
    static string DistanceText(double? metres) =>
        metres is { } m ? HorizonSight.FormatDistanceNm(Rangefinder.MetresToNm(m)) : "—";

    // --- Add leg ---

    void OnShowAddFormClicked(object sender, EventArgs e)
    {
        // The default name counts the saved legs: with three saved, the form opens with "Leg 4".
        // After a deletion the count falls, so a default name can repeat.
        int n = FileManager.LoadGpsPingLegs().Count;
        NewLegNameEntry.Text = $"Leg {n + 1}";
        SetAddFormOpen(true);
    }

    void OnCancelAddClicked(object sender, EventArgs e)
    {
        NewLegNameEntry.Text = "";
        SetAddFormOpen(false);
    }

    void SetAddFormOpen(bool open)
    {
        AddLegCard.IsVisible = open;
        // Hide the + behind the open form rather than both at once.
        AddLegButton.IsVisible = !open;
    }

    void OnAddLegClicked(object sender, EventArgs e)
    {
        // A blank or whitespace-only name falls back to "Leg".
        var name = (NewLegNameEntry.Text ?? "").Trim();
        if (name.Length == 0)
            name = "Leg";

        var leg = new GpsPingLeg { Name = name };
        var legs = FileManager.LoadGpsPingLegs();
        legs.Add(leg);
        FileManager.SaveGpsPingLegs(legs);
        // A newly added leg opens with its boats shown, unlike legs loaded later, which start
        // hidden.
        _boatsShownLegs.Add(leg.Id);

        NewLegNameEntry.Text = "";
        SetAddFormOpen(false);
        Refresh();
    }

    async void OnDeleteLegClicked(object sender, EventArgs e)
    {
        try
        {
            // The button's binding context is the LegRow of its card.
            if ((sender as Button)?.BindingContext is not LegRow row)
                return;

            if (!await Dialogs.ShowAlert(this, "Delete leg?", $"Remove \"{row.Name}\" and every pass logged against it?", "Delete", "Cancel"))
                return;

            var legs = FileManager.LoadGpsPingLegs();
            // The leg's passes go with it, since they are stored inside the leg.
            legs.RemoveAll(l => l.Id == row.Id);
            FileManager.SaveGpsPingLegs(legs);
            // Drops the display state for the deleted id so the sets hold no stale entries.
            _collapsedLegs.Remove(row.Id);
            _boatsShownLegs.Remove(row.Id);
            // Stops polling if the deleted leg held the only unresolved passes.
            if (!GpsPingLegs.Unresolved(legs).Any())
                pollTimer?.Stop();
            Refresh();
        }
        catch (Exception ex)
        {
            CrashLog.Record("GPS ping — delete leg", ex);
        }
    }

    void OnToggleCollapseClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LegRow row)
            return;
        // Remove returns false when the id was absent, so this toggles membership.
        if (!_collapsedLegs.Remove(row.Id))
            _collapsedLegs.Add(row.Id);
        Refresh();
    }

    void OnToggleBoatsClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not LegRow row)
            return;
        if (!_boatsShownLegs.Remove(row.Id))
            _boatsShownLegs.Add(row.Id);
        Refresh();
    }

    void OnForceEndClicked(object sender, EventArgs e)
    {
        try
        {
            if ((sender as Button)?.BindingContext is not LegRow row)
                return;
            var legs = FileManager.LoadGpsPingLegs();
            var leg = legs.FirstOrDefault(l => l.Id == row.Id);
            if (leg is null)
                return;
            // The leg is changed in place and then saved; the watch push is called only after the
            // save.
            GpsPingLegs.ForceEnd(leg);
            FileManager.SaveGpsPingLegs(legs);
            if (!GpsPingLegs.Unresolved(legs).Any())
                pollTimer?.Stop();
            Refresh();
            WatchSyncBridge.PushFromDiskAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("GPS ping — force end", ex);
        }
    }

    // --- Logging a pass ---

    async void OnPingBoatTapped(object sender, EventArgs e)
    {
        try
        {
            // The tapped Border's binding context is the BoatRow of that competitor on its leg.
            if ((sender as Border)?.BindingContext is not BoatRow row)
                return;

            // Re-pinging an already-logged boat: offer to start timing them fresh, or
            // just remove the pass entirely without starting over.
            if (row.IsPinged)
            {
                // The sheet returns the chosen label, which is compared against the same literal
                // texts, so renaming a button means changing both places. Cancel or dismissing the
                // sheet falls through to the return.
                var choice = await Dialogs.ShowSheet(this, row.Name, "Cancel", null,
                    "Ping again (restart timing)", "Remove this pass");
                if (choice == "Remove this pass")
                {
                    RemovePass(row);
                    return;
                }
                if (choice != "Ping again (restart timing)")
                    return; // Cancel
            }

            // "Pinging…" stays up while the fix is awaited; on success it is cleared, and on
            // failure TryGetFixAsync replaces it with its own message.
            StatusHint.Text = "Pinging…";
            StatusHint.IsVisible = true;
            // A fix up to 10 s old, such as one from the last poll tick, is reused so the tap logs
            // at once.
            var fix = await TryGetFixAsync(FixFreshness);
            if (fix is null)
                return;           // TryGetFixAsync already explained why
            StatusHint.IsVisible = false;

            // Reloaded after the awaits, because the leg may have been deleted while the sheet or
            // the fix was pending.
            var legs = FileManager.LoadGpsPingLegs();
            var leg = legs.FirstOrDefault(l => l.Id == row.LegId);
            if (leg is null)
                return;
            // The pass takes the fix's own timestamp and position, not the moment of the tap.
            GpsPingLegs.Ping(leg, row.CompetitorId, fix.Timestamp.LocalDateTime, fix.Latitude, fix.Longitude);
            FileManager.SaveGpsPingLegs(legs);
            Refresh();
            // The new pass is unresolved, so this starts the timer if it was idle.
            EnsurePolling();
            WatchSyncBridge.PushFromDiskAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("GPS ping — log a pass", ex);
            // Errors are caught and shown here because an async void handler has no caller to
            // observe them.
            await Dialogs.ShowAlert(this, "GPS ping", $"Couldn't log that pass.\n\n{ex.GetType().Name}: {ex.Message}", "OK");
        }
    }

    void RemovePass(BoatRow row)
    {
        var legs = FileManager.LoadGpsPingLegs();
        var leg = legs.FirstOrDefault(l => l.Id == row.LegId);
        if (leg is null)
            return;

        // Removes this competitor's pass from the leg, so the boat shows as not pinged again.
        GpsPingLegs.Clear(leg, row.CompetitorId);
        FileManager.SaveGpsPingLegs(legs);
        // Stops polling if the removed pass was the last unresolved one.
        if (!GpsPingLegs.Unresolved(legs).Any())
            pollTimer?.Stop();
        Refresh();
        WatchSyncBridge.PushFromDiskAsync();
    }
}
