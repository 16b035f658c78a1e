/*
 * Drives the live Home view: a 30-second dispatcher timer and GPS-fix callbacks both lead into
 * RefreshLiveView. That method reloads config from preferences and gathers reminders, sky events
 * and tide events. It then projects the schedule into current, next and later watches and repaints
 * every card. The weather card is painted from the cached forecast on each refresh. New forecasts
 * come from MaybeRefreshWeatherAsync or the Refresh button, and the weatherRefreshing flag keeps
 * timer-driven fetches from overlapping. The watch-sync button calls WatchSyncBridge with
 * watchSyncStartedHere raised for the duration, and OnDisappearing stops live work and detaches
 * the shared-service handlers.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Dispatching;
using Location = Microsoft.Maui.Devices.Sensors.Location;

namespace SyneVan;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The button is disabled and the flag raised before the await. The finally block undoes both
    /// whatever happens, including an exception thrown by ResyncAsync.
    /// </summary>
    private async void OnWatchSyncNowClicked(object sender, EventArgs e)
    {
        // A sync already running, wherever it was started, ends this tap before the button state
        // or the flag is touched.
        if (WatchSyncBridge.IsSyncInProgress)
        {
            // This tap didn't start anything. Say so, rather than nothing at all.
            WatchSyncNowStatusLabel.IsVisible = true;
            WatchSyncNowStatusLabel.Text = SyncInProgressNote;
            return;
        }

        WatchSyncNowButton.IsEnabled = false;
        WatchSyncNowStatusLabel.IsVisible = true;
        WatchSyncNowStatusLabel.Text = "Syncing…";
        watchSyncStartedHere = true;
        try
        {
            var (result, count) = await WatchSyncBridge.ResyncAsync();
            // There are three outcomes. Success shows the time and the shift count. A failure on a
            // supported link gives the reason, or "no device responded" when Message is null. An
            // unsupported link shows Message, or a fixed note when that is null.
            WatchSyncNowStatusLabel.Text = !result.Ok
                ? (result.Supported ? "Couldn't reach the watch — " + (result.Message ?? "no device responded") + "."
                                    : result.Message ?? "No Garmin link on this device.")
                : $"Sent to the watch {TimeFormat.Short(DateTime.Now)} — {count} shifts.";
        }
        catch (Exception ex)
        {
            // Exceptions are reported here rather than through the result, with the same prefix so
            // both failure paths read alike.
            WatchSyncNowStatusLabel.Text = "Couldn't reach the watch — " + ex.Message;
        }
        finally
        {
            watchSyncStartedHere = false;
            WatchSyncNowButton.IsEnabled = true;
            // Re-derive the card rather than assume the outcome shown above is all it should say.
            RefreshWatchSyncCard();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopLiveWork();
        UnsubscribeWindow();
        // Stop listening while there's nothing visible to repaint.
        WatchSyncBridge.SyncAttempted -= OnWatchSyncAttempted;
        AccountService.Changed -= OnAccountChanged;
        BoatStateExport.Applied -= OnBoatApplied;
    }

    // A sync landed — this one or another. Only repaints the card.
    private void OnWatchSyncAttempted()
    {
        // The repaint is posted to the main thread because labels must be touched there, and the
        // thread raising the event is not assumed.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The page may be half torn down by the time this runs.
            try { RefreshWatchSyncCard(); } catch { }
        });
    }

    private void OnLocationFix()
    {
        // The status line is updated before the live view, both on the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            UpdateLocationStatus();
            RefreshLiveView();
        });
    }

    // Tells the sailor whether a GPS fix is live, and if not, why.
    private void UpdateLocationStatus()
    {
        // A live fix wins, then the last error text, then a waiting note. An old error is
        // therefore not shown while a fix exists.
        LocationStatusLabel.Text = LocationService.Current != null
            ? LocationService.Format(LocationService.Current) + " (live)"
            : LocationService.LastError != null ? LocationService.LastError : "Getting a fix…";
    }

    /// <summary>
    /// Returns the timer unstarted, so the caller must start it. Every 30 seconds it re-checks the
    /// auto theme, pins the boat clock, repaints, and starts a weather check without waiting for
    /// it.
    /// </summary>
    private IDispatcherTimer BuildTickTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(30);
        timer.Tick += (_, __) =>
        {
            ThemeService.ReevaluateAuto();
            // Runs before RefreshLiveView so that this tick's repaint reads the boat clock after
            // any pinning.
            BoatClock.PinIfGunPassedNow();
            RefreshLiveView();
            _ = MaybeRefreshWeatherAsync();
        };
        return timer;
    }

    // Keeps the cached forecast current. Skipped while a refresh is in flight, when there is no
    // location, or while the cache is younger than WeatherStale.
    private async Task MaybeRefreshWeatherAsync()
    {
        // There is no await between this check and setting the flag below, so two ticks on the UI
        // thread cannot both start a fetch.
        if (weatherRefreshing) return;

        var config = WatchSystemConfig.LoadFromPreferences();
        // 0,0 is treated as "no location", so a position exactly at 0°N 0°E also skips the fetch.
        if (config.EffectiveLatitude == 0 && config.EffectiveLongitude == 0) return;

        var cached = FileManager.LoadWeather();
        // A missing cache always leads to a fetch; otherwise the cache's age is taken from its
        // FetchedAt.
        if (cached != null && DateTime.Now - cached.FetchedAt < WeatherStale) return;

        weatherRefreshing = true;
        try
        {
            var fresh = await WeatherService.FetchAsync(config.EffectiveLatitude, config.EffectiveLongitude);
            // A null result leaves the card as last rendered from cache. Only a fresh forecast
            // repaints, aged against the wall clock.
            if (fresh != null) RenderWeather(fresh, DateTime.Now);
        }
        finally
        {
            // Cleared in finally so that a throwing fetch cannot leave the flag set and block
            // every later refresh.
            weatherRefreshing = false;
        }
    }

    /// <summary>
    /// Rebuilds the whole view from persisted state on each call, so it can be run repeatedly from
    /// the timer, location fixes or elsewhere.
    /// </summary>
    private void RefreshLiveView()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        var wallNow = DateTime.Now;
        // Schedule logic runs on boat time. wallNow is kept apart for the device status.
        var now = BoatClock.Now(config);
        var raceStart = config.EffectiveRaceStart;
        // Example: a 10:00 start with DurationHours 48 gives raceEnd at 10:00 two days later, and
        // tide events are expanded only within that span.
        var raceEnd = raceStart.AddHours(config.DurationHours);

        var (windowStart, windowEnd) = WatchNotifications.ReminderWindow(schedule, config);
        var reminders = WatchQueue.ExpandReminders(config.Reminders, windowStart, windowEnd, config.EffectiveLatitude, config.EffectiveLongitude, config.GunAt);
        reminders.AddRange(WatchQueue.ExpandCrewReminders(crew, windowStart, windowEnd, config.EffectiveLatitude, config.EffectiveLongitude, null, config.GunAt));
        // Config and crew reminders are merged first, because only they pass through
        // SleepAwareReminders with the schedule and MyCrewId. Sky and tide events are added
        // afterwards and do not.
        var events = WatchNotifications.SleepAwareReminders(reminders, schedule, config, AppSettings.MyCrewId);
        events.AddRange(WatchQueue.ExpandSkyEvents(now, raceStart, config.EffectiveLatitude, config.EffectiveLongitude));
        events.AddRange(WatchQueue.ExpandTideEvents(FileManager.LoadTides(), raceStart, raceEnd));
        var snapshot = WatchQueue.Project(schedule, now, events, 3, 3);
        var shownNames = CrewNames.ForSchedule(schedule);

        var amber = (Color)Application.Current.Resources["BrandAmber"];
        var stroke = (Color)Application.Current.Resources["BrandStroke"];

        RenderYouCard(snapshot, now, raceStart);
        RenderDeviceStatus(wallNow);

        // Hidden up front; only a pre-start branch that finds a start sequence turns it back on,
        // so it never lingers from an earlier refresh.
        NowStartSequenceLabel.IsVisible = false;
        // There are three cases: a watch is running, only a future watch exists, or no watch
        // remains.
        if (snapshot.Current != null)
        {
            NowHeaderLabel.Text = "ON WATCH NOW";
            NowCard.BorderColor = amber;
            NowCountdownLabel.Text = WatchQueue.FormatCountdown(snapshot.UntilHandover);
            SetSub(NowSubInline, NowSubLabel, true, "until handover");
            NowCrewLabel.IsVisible = true;
            NowCrewLabel.Text = JoinNames(snapshot.Current.AssignedCrew, snapshot.Current.StandbyCrew, shownNames);
            NowWatchSystemButton.IsVisible = false;
            if (snapshot.UntilHandover.HasValue)
            {
                // The handover is shown as a clock time. For example, 14:10 plus 1h50m remaining
                // reads 16:00.
                NowHandoverTimeLabel.Text = TimeFormat.Short(now + snapshot.UntilHandover.Value);
                NowHandoverChip.IsVisible = true;
            }
            else NowHandoverChip.IsVisible = false;
        }
        else if (snapshot.Next != null)
        {
            NowCard.BorderColor = stroke;
            NowCountdownLabel.Text = WatchQueue.FormatCountdown(snapshot.UntilHandover);
            NowHandoverChip.IsVisible = false;
            // One minute of tolerance: a first watch at 10:01 for a 10:00 start still counts as
            // starting with the race.
            bool watchesStartWithRace = snapshot.Next.StartTime <= raceStart.AddMinutes(1);
            NowWatchSystemButton.IsVisible = false;
            if (now < raceStart)
            {
                NowHeaderLabel.Text = "RACE STARTS IN";
                NowCountdownLabel.Text = WatchQueue.FormatCountdown(raceStart - now);
                SetSub(NowSubInline, NowSubLabel, false, "until race starts");
                NowCrewLabel.IsVisible = false;
                var sequence = config.NextStartSequence(now);
                if (sequence.HasValue)
                {
                    NowStartSequenceLabel.Text = "next " + TimeFormat.Short(sequence.Value.Item1) + " · " + sequence.Value.Item2;
                    NowStartSequenceLabel.IsVisible = true;
                }
            }
            else
            {
                // After the start with no watch running yet, everyone is shown on deck until the
                // first watch.
                NowHeaderLabel.Text = "ON WATCH NOW";
                SetSub(NowSubInline, NowSubLabel, false, watchesStartWithRace ? "until race starts" : "until watches start");
                NowCrewLabel.IsVisible = true;
                NowCrewLabel.Text = "All hands on deck for the start";
            }
        }
        else
        {
            NowHeaderLabel.Text = "ON WATCH NOW";
            NowCard.BorderColor = stroke;
            NowCountdownLabel.Text = "—";
            // An empty schedule and a finished race are told apart, and only the empty case offers
            // the watch-system button.
            SetSub(NowSubInline, NowSubLabel, false, schedule.Count == 0 ? "No schedule yet" : "Race complete");
            NowCrewLabel.IsVisible = true;
            NowCrewLabel.Text = "";
            NowWatchSystemButton.IsVisible = schedule.Count == 0;
            NowHandoverChip.IsVisible = false;
        }

        if (snapshot.Next != null)
        {
            NextTimeLabel.Text = TimeFormat.Short(snapshot.Next.StartTime) + "–" + TimeFormat.Short(snapshot.Next.EndTime);
            NextCrewLabel.Text = JoinNames(snapshot.Next.AssignedCrew, snapshot.Next.StandbyCrew, shownNames);
            NextCard.IsVisible = true;
        }
        else NextCard.IsVisible = false;

        LaterSection.IsVisible = snapshot.Later.Count > 0;
        LaterList.ItemsSource = snapshot.Later.Select(s => new LaterRow
        {
            TimeRange = TimeFormat.Short(s.StartTime) + "–" + TimeFormat.Short(s.EndTime),
            CrewNames = JoinNames(s.AssignedCrew, s.StandbyCrew, shownNames)
        }).ToList();

        // Courses without watch-keeping show only the countdown to the start.
        if (!CourseTypes.RequiresWatchKeeping(config.CourseType))
        {
            // This block overrides the card states set above, so it must stay after them.
            YouCard.IsVisible = false;
            NowCard.IsVisible = false;
            NextCard.IsVisible = false;
            LaterSection.IsVisible = false;
            // Once the race has started, or with no start set, these courses leave the Now card
            // hidden.
            if (config.HasRaceStart && now < raceStart)
            {
                NowCard.IsVisible = true;
                NowCard.BorderColor = stroke;
                // Math.Max shows a race number of 0 or below as race 1.
                NowHeaderLabel.Text = CourseTypes.IsRegatta(config.CourseType)
                    ? $"RACE {Math.Max(1, config.RegattaRaceNumber)} STARTS IN"
                    : "RACE STARTS IN";
                NowCountdownLabel.Text = WatchQueue.FormatCountdown(raceStart - now);
                SetSub(NowSubInline, NowSubLabel, false, "until race starts");
                NowCrewLabel.IsVisible = false;
                NowWatchSystemButton.IsVisible = false;
                NowHandoverChip.IsVisible = false;
                var sequence = config.NextStartSequence(now);
                if (sequence.HasValue)
                {
                    NowStartSequenceLabel.Text = "next " + TimeFormat.Short(sequence.Value.Item1) + " · " + sequence.Value.Item2;
                    NowStartSequenceLabel.IsVisible = true;
                }
            }
        }
        else NowCard.IsVisible = true;

        RenderConditions(snapshot, now, raceStart);
        RenderWeather(FileManager.LoadWeather(), wallNow);
        ComingUpSection.IsVisible = snapshot.NextReminders.Count > 0;

        var boatName = AppSettings.BoatName;
        Hero.Set(string.IsNullOrWhiteSpace(boatName) ? "SyneVan" : boatName,
            string.IsNullOrWhiteSpace(config.RaceName)
                ? (crew.Count == 0 ? "No race configured" : $"{crew.Count} crew selected")
                : $"{config.RaceName} · {crew.Count} crew · {config.DurationHours}h");
        // The LIVE badge needs a set start that has passed, no recorded end, and a schedule that
        // is not a delivery.
        LiveBadge.IsVisible = config.HasRaceStart && now >= config.EffectiveRaceStart && !config.RaceEndedAt.HasValue
                              && !config.IsDeliverySchedule;

        // Each icon view is invalidated so its drawing is repainted along with the text.
        IdentityIconView.Invalidate();
        NowIconView.Invalidate();
        NextIconView.Invalidate();
        WeatherIconView.Invalidate();
        EyeSpyIconView.Invalidate();
        WatchSyncIconView.Invalidate();
        RivalsIconView.Invalidate();
        LocationIconView.Invalidate();
        CondNowIconView.Invalidate();
        CondElapsedIconView.Invalidate();
        CondSunIconView.Invalidate();
        CondTideIconView.Invalidate();
        CondRangeIconView.Invalidate();
    }

    // Puts the sub-text either beside the countdown or below it, hiding whichever is unused.
    private static void SetSub(Label inlineLabel, Label belowLabel, bool inline, string text)
    {
        // Example: inline with "until handover" fills and shows the inline label, and clears and
        // hides the one below. Empty text hides both.
        bool hasText = !string.IsNullOrEmpty(text);
        inlineLabel.Text = inline ? text : "";
        inlineLabel.IsVisible = inline && hasText;
        belowLabel.Text = inline ? "" : text;
        belowLabel.IsVisible = !inline && hasText;
    }

    private static string JoinNames(List<CrewMember> onWatch, List<CrewMember> standby, Dictionary<Guid, string> shown)
    {
        // An empty on-watch list shows a dash. Standby names follow in parentheses, so two on
        // watch and one standby read "X, Y (Z)". standby is null-checked; onWatch is not.
        var names = onWatch.Count == 0 ? "—" : CrewNames.Join(onWatch, shown);
        if (standby != null && standby.Count > 0)
            names += " (" + CrewNames.Join(standby, shown) + ")";
        return names;
    }

    private async void OnWatchSetupClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new WatchSetupPage(crew, false, false));
    }

    // The watch block on Home is a doorway to the schedule.
    private async void OnWatchCardTapped(object sender, EventArgs e) =>
        await Shell.Current.GoToAsync("//schedule");

    private async void OnComingUpClicked(object sender, EventArgs e) =>
        await Navigation.PushAsync(new ScheduledAlertsPage());

    private async void OnRefreshWeatherClicked(object sender, EventArgs e)
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        // Same 0,0 rule as the timer path, but here the user is told instead of silently skipped.
        if (config.EffectiveLatitude == 0 && config.EffectiveLongitude == 0)
        {
            await Dialogs.ShowAlert(this, "No location",
                "Waiting for a GPS fix — open Home for a moment to acquire one, or set your region in Settings.", "OK");
            return;
        }

        // Replaced when RenderWeather runs below, whichever way the fetch went.
        WeatherSubLabel.Text = "Refreshing…";
        var fresh = await WeatherService.FetchAsync(config.EffectiveLatitude, config.EffectiveLongitude);
        // After a failed fetch the card is still repainted from whatever the cache holds.
        if (fresh == null)
        {
            await Dialogs.ShowAlert(this, "Couldn't fetch",
                WeatherService.LastError ?? "Open-Meteo unreachable — staying on the cached forecast.", "OK");
        }
        RenderWeather(FileManager.LoadWeather(), DateTime.Now);
    }

    private async void OnWeatherModelTapped(object sender, EventArgs e)
    {
        // Uses the cached forecast's model, or an empty forecast when nothing is cached. A failure
        // to open the link is ignored.
        try { await Launcher.OpenAsync(WeatherModels.ForForecast(FileManager.LoadWeather() ?? new WeatherForecast()).Url); }
        catch { }
    }

    // The current/gust line always shows the current hour. "For <place>" names the location
    // the forecast is read for.
    private void RenderWeather(WeatherForecast forecast, DateTime now)
    {
        // With no hourly data there is nothing to pick a current hour from, so the card is hidden.
        if (forecast == null || forecast.Hourly.Count == 0)
        {
            WeatherCard.IsVisible = false;
            return;
        }
        WeatherCard.IsVisible = true;

        // Forecast-dependent state — refreshed on a successful fetch, rendered from cache too.
        var config = WatchSystemConfig.LoadFromPreferences();
        double lat = config.EffectiveLatitude, lon = config.EffectiveLongitude;
        if (lat == 0 && lon == 0) WeatherLocationLabel.IsVisible = false;
        else
        {
            // Example: -33.856, 151.2 gives "33.86°S, 151.20°E".
            var place = $"{Math.Abs(lat):0.00}°{(lat >= 0 ? "N" : "S")}, {Math.Abs(lon):0.00}°{(lon >= 0 ? "E" : "W")}";
            WeatherLocationLabel.Text = $"For {place} ({config.EffectiveLocationSource})";
            WeatherLocationLabel.IsVisible = true;
        }

        // Which model generated what's on screen, and a note when the setting asks for another
        // one that hasn't been fetched yet.
        var model = WeatherModels.ForForecast(forecast);
        WeatherModelLabel.Text = model.Name;
        WeatherModelLabel.IsVisible = true;
        var asked = WeatherModels.For(AppSettings.WeatherModel);
        // Compared by Id: a differing model in settings adds a note saying the cache still holds
        // the old model.
        if (asked.Id != model.Id)
        {
            WeatherModelNoteLabel.Text = $"The cached forecast is still {model.Name} — tap Refresh to fetch from {asked.Name}.";
            WeatherModelNoteLabel.IsVisible = true;
        }
        else WeatherModelNoteLabel.IsVisible = false;

        // Picks the hour containing now, else the first future hour, else the first entry. At
        // 14:20, a 14:00 entry wins. If the data starts at 16:00, 16:00 is used. If every hour is
        // past, the first entry is used.
        var current = forecast.Hourly.FirstOrDefault(h => h.Time <= now && now < h.Time.AddHours(1))
                      ?? forecast.Hourly.FirstOrDefault(h => h.Time >= now)
                      ?? forecast.Hourly[0];
        // The cache is Celsius; only the displayed number is converted.
        var unit = AppSettings.TemperatureUnitLabel;
        WeatherNowLabel.Text = $"{current.WindSpeedKts:0} kt {current.CompassDirection} · {AppSettings.CelsiusToDisplay(current.TempC):0}{unit} · {current.CodeSummary}";

        var age = now - forecast.FetchedAt;
        // Example: 45 minutes gives "45m ago" and 3h10m gives "3h ago". A FetchedAt in the future
        // yields a negative age and reads "just now".
        var ageText = age.TotalMinutes < 1 ? "just now" : age.TotalHours < 1 ? $"{(int)age.TotalMinutes}m ago" : $"{(int)age.TotalHours}h ago";
        WeatherSubLabel.Text = $"Gust {current.WindGustKts:0} kt · {current.PressureHpa:0} hPa · updated {ageText}";

        var outlook = WeatherOutlook.Summarise(forecast, config, now);
        if (outlook != null)
        {
            // The outlook is "Ahead" only once the gun time has passed. Before that, or with no
            // gun time, it reads "Once racing".
            bool racing = config.GunAt.HasValue && now > config.GunAt.Value;
            WeatherOutlookLabel.Text = (racing ? "Ahead: " : "Once racing: ") + outlook;
            WeatherOutlookLabel.IsVisible = true;
        }
        else WeatherOutlookLabel.IsVisible = false;

        // Rows carry the day as well once they span more than today.
        var hourly = WeatherSteps.Pick(forecast.Hourly, h => h.Time, now, config.GunAt);
        // withDay is decided once for the whole list, so all rows share one label format and
        // width.
        bool withDay = WeatherSteps.NeedsDay(hourly.Select(h => h.Time), now);
        WeatherHourlyList.ItemsSource = hourly.Select(h =>
        {
            // Rows that carry the day get a 96-wide time column instead of 60, so the longer label
            // fits.
            var row = new WeatherRow { TimeLabel = withDay ? TimeFormat.WithDay(h.Time) : TimeFormat.Short(h.Time), TimeWidth = withDay ? 96 : 60 };
            // Precipitation is added only when above zero. 0.4 shows as "0.4mm" and 2 as "2mm".
            row.Description = $"{AppSettings.CelsiusToDisplay(h.TempC):0}{unit} · {h.CodeSummary}" + (h.PrecipitationMm > 0 ? $" · {h.PrecipitationMm:0.#}mm" : "");
            row.WindLabel = $"{h.WindSpeedKts:0}kt {h.CompassDirection}";
            return row;
        }).ToList();
    }
}
