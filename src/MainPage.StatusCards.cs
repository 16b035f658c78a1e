/*
 * Fills the home page's status cards from a watch snapshot and the current time. There is a
 * personal card that shows the user's watch, standby, off-watch or reminder state, with a
 * countdown and a progress ring. Compact rows show the profile and sync state. A conditions panel
 * covers the clock, race timing, sun, moon, tidal range, tide, planets and nearby lights. The code
 * reads the shared `crew` and `schedule` fields and writes to drawables (`youIconDrawable`,
 * `youRingDrawable`, `moonPhase`, `tidalRange`, `tideColumn`), which repaint only once their view
 * is invalidated. RenderConditions also calls RenderCurrentTide, RenderEyeSpy and
 * RenderRivalsCard, so the conditions area refreshes as one.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace SyneVan;

public partial class MainPage : ContentPage
{
    // ─────────────────────────────────────────────────────────────
    // YOUR STATUS — on-watch countdown or off-deck reminders
    // ─────────────────────────────────────────────────────────────

    private void RenderYouCard(WatchSnapshot snap, DateTime now, DateTime start)
    {
        // Without a chosen crew identity there is nothing personal to show, so the card is hidden
        // and no other work is done.
        var myId = AppSettings.MyCrewId;
        if (myId is null) { YouCard.IsVisible = false; return; }

        // Searches the loaded crew list first, then every crew known on disk, so a profile missing
        // from the current list can still be found.
        var me = crew.FirstOrDefault(c => c.Id == myId)
              ?? FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == myId);
        if (me is null) { YouCard.IsVisible = false; return; }

        // Brand colours as Color values for the card border.
        var cyan   = (Color)Application.Current!.Resources["BrandCyan"];
        var teal   = (Color)Application.Current!.Resources["BrandMagenta"];
        var purple = (Color)Application.Current!.Resources["BrandPurple"];
        var slate  = (Color)Application.Current!.Resources["BrandStroke"];

        // Each status branch below overrides this border and the defaults that follow. The border
        // is a Color, but the disc and ring colours are passed as resource keys that the drawables
        // look up.
        Color border = purple;

        // Defaults: off deck → sleep icon, no ring.
        MenuIcon icon = MenuIcon.Sleep;
        string discKey = "BrandPurple";
        double? ringFraction = null;
        string ringColorKey = "BrandPurple";

        // My shifts — current watch, next watch, next standby.
        var current = schedule.FirstOrDefault(
            s => s.StartTime <= now && now < s.EndTime &&
                 s.AssignedCrew.Any(c => c.Id == myId));
        // Unlike upcomingStandby, this takes the first future match in list order without sorting.
        // It is the earliest watch only if `schedule` is kept in start order.
        var upcomingWatch = schedule.FirstOrDefault(
            s => s.StartTime > now && s.AssignedCrew.Any(c => c.Id == myId));
        var upcomingStandby = schedule
            .Where(s => s.StartTime > now && s.StandbyCrew.Any(c => c.Id == myId))
            .OrderBy(s => s.StartTime)
            .FirstOrDefault();
        // Standby counts only when the user is not also on watch, so a slot that is both assigned
        // and standby shows as on watch.
        bool onStandby = current is null &&
            schedule.Any(s => s.StartTime <= now && now < s.EndTime &&
                              s.StandbyCrew.Any(c => c.Id == myId));

        // Keeps at most three of the user's reminders, in the snapshot's order, each formatted as
        // abbreviated day, short time, then the queue's title for that kind and subject.
        var reminders = snap.NextReminders
            .Where(e => e.CrewId == myId)
            .Take(3)
            .Select(e => $"{e.At:ddd} {TimeFormat.Short(e.At)}  ·  {WatchQueue.TitleFor(e.Kind, e.Subject)}")
            .ToList();

        // Crew outside the watch rotation get a reminders-only card with a bell icon and no ring.
        // The card hides completely when they have no reminders, and none of the watch branches
        // below run.
        if (!me.InWatch)
        {
            YouCard.IsVisible = reminders.Count > 0;
            YouHeaderLabel.Text = "YOUR REMINDERS";
            YouCountdownLabel.IsVisible = false;
            SetSub(YouSubInline, YouSubLabel, false, "");
            YouRemindersLabel.IsVisible = reminders.Count > 0;
            YouRemindersLabel.Text      = string.Join("\n", reminders);
            ApplyYouStatus(MenuIcon.Bell, "BrandMagenta", teal, null, "BrandMagenta");
            return;
        }

        // From here the card stays visible even with no reminders. The branch order sets
        // precedence: on watch, then standby, then pre-race, then the gap before watches begin,
        // then off watch.
        YouCard.IsVisible = true;
        YouCountdownLabel.IsVisible = true;

        if (current is not null)
        {
            YouHeaderLabel.Text = "YOU ARE ON WATCH";
            // Prefers the queue's handover time and falls back to this shift's own end when it
            // returns null.
            var until = WatchQueue.OnWatchUntil(schedule, myId.Value, now) ?? current.EndTime;
            YouCountdownLabel.Text = WatchQueue.FormatCountdown(until - now);
            SetSub(YouSubInline, YouSubLabel, true, "until your handover");

            icon  = MenuIcon.Crew;
            discKey = "BrandCyan";
            border        = cyan;
            ringColorKey  = "BrandCyan";
            var since = WatchQueue.OnWatchSince(schedule, myId.Value, now) ?? current.StartTime;
            // The ring shows the elapsed share of the spell on watch: with since 12:00, until
            // 16:00 and now 13:00 it is 3600 / 14400 = 0.25. A zero or negative span gives no ring
            // instead of dividing by zero.
            ringFraction = until > since
                ? Math.Clamp((now - since).TotalSeconds / (until - since).TotalSeconds, 0, 1)
                : null;
        }
        // Between watches but on call — counts down to the watch they're
        // called to, or otherwise to the end of their standby.
        else if (onStandby)
        {
            var standbyUntil = WatchQueue.StandbyUntil(schedule, myId.Value, now);
            // The user is called on when their next watch starts no later than the end of standby.
            // With standby until 04:00 and a watch at 04:00, the countdown targets the watch.
            bool calledOn = upcomingWatch is not null && standbyUntil.HasValue
                         && upcomingWatch.StartTime <= standbyUntil.Value;
            YouHeaderLabel.Text = "YOU ARE ON STANDBY";
            var resumes = calledOn ? upcomingWatch!.StartTime : standbyUntil;
            // StandbyUntil can return null, and then the countdown shows a dash.
            YouCountdownLabel.Text = resumes.HasValue
                ? WatchQueue.FormatCountdown(resumes.Value - now) : "—";
            SetSub(YouSubInline, YouSubLabel, false, calledOn
                ? "on call — you're on watch at " + TimeFormat.Short(upcomingWatch!.StartTime)
                : "on call — up and ready, not on deck");

            icon  = MenuIcon.Bell;
            discKey = "BrandMagenta";
            border        = teal;
            ringColorKey  = "BrandMagenta";
            var since = WatchQueue.StandbySince(schedule, myId.Value, now);
            // The ring needs both a start and an end to the standby spell, and a positive span
            // between them.
            ringFraction = since.HasValue && resumes.HasValue && resumes.Value > since.Value
                ? Math.Clamp((now - since.Value).TotalSeconds / (resumes.Value - since.Value).TotalSeconds, 0, 1)
                : null;
        }
        else if (snap.Current == null && snap.Next != null && now < start)
        {
            // This branch runs when the user is neither on watch nor on standby, the snapshot has
            // no current watch but has a next one, and the race start is still ahead. No ring
            // fraction is set here.
            YouHeaderLabel.Text = "RACE STARTS IN";
            YouCountdownLabel.Text = WatchQueue.FormatCountdown(start - now);
            SetSub(YouSubInline, YouSubLabel, false, "until race starts");
            icon = MenuIcon.Flag;
            discKey = "BrandSlate"; border = slate;
        }
        else if (snap.Current == null && snap.Next != null)
        {
            // The race has started but watches have not begun yet, so the countdown runs to the
            // snapshot's next watch.
            YouHeaderLabel.Text = "ALL HANDS ON DECK";
            YouCountdownLabel.Text = WatchQueue.FormatCountdown(snap.Next.StartTime - now);
            SetSub(YouSubInline, YouSubLabel, false, "until watches start at " + TimeFormat.Short(snap.Next.StartTime));
            icon = MenuIcon.Flag;
            discKey = "BrandSlate"; border = slate;
        }
        else
        {
            // A standby that comes before the next watch wins the countdown. Because the
            // comparison is strict, when both start at the same moment the watch is shown instead.
            if (upcomingStandby is not null &&
                (upcomingWatch is null || upcomingStandby.StartTime < upcomingWatch.StartTime))
            {
                YouHeaderLabel.Text = "YOU ARE OFF WATCH";
                YouCountdownLabel.Text = WatchQueue.FormatCountdown(upcomingStandby.StartTime - now);
                SetSub(YouSubInline, YouSubLabel, false, "until you're on standby at " + TimeFormat.Short(upcomingStandby.StartTime));

                // The ring measures rest from when the user last came off watch to the next
                // commitment. Off at 08:00, standby at 12:00 and now 10:00 gives 0.5.
                var offSince = WatchQueue.LastOffWatchAt(schedule, myId.Value, now);
                ringFraction = offSince.HasValue && upcomingStandby.StartTime > offSince.Value
                    ? Math.Clamp((now - offSince.Value).TotalSeconds / (upcomingStandby.StartTime - offSince.Value).TotalSeconds, 0, 1)
                    : null;
            }
            else if (upcomingWatch is not null)
            {
                YouHeaderLabel.Text = "YOU ARE OFF WATCH";
                YouCountdownLabel.Text = WatchQueue.FormatCountdown(upcomingWatch.StartTime - now);
                SetSub(YouSubInline, YouSubLabel, false, "until your next watch at " + TimeFormat.Short(upcomingWatch.StartTime));

                var offSince = WatchQueue.LastOffWatchAt(schedule, myId.Value, now);
                ringFraction = offSince.HasValue && upcomingWatch.StartTime > offSince.Value
                    ? Math.Clamp((now - offSince.Value).TotalSeconds / (upcomingWatch.StartTime - offSince.Value).TotalSeconds, 0, 1)
                    : null;
            }
            else
            {
                // With nothing ahead, the text tells an empty schedule apart from a schedule with
                // no more shifts for this user.
                YouHeaderLabel.Text = "YOU ARE OFF WATCH";
                YouCountdownLabel.Text = "—";
                SetSub(YouSubInline, YouSubLabel, false, schedule.Count == 0
                    ? "No schedule yet."
                    : "No more watches scheduled for you.");
            }
        }

        // On the watch path the reminders sit under the countdown, not in place of it.
        YouRemindersLabel.IsVisible = reminders.Count > 0;
        YouRemindersLabel.Text      = string.Join("\n", reminders);

        // The status is applied once, at the end, so each branch only sets locals and branches
        // without a ring pass a null fraction.
        ApplyYouStatus(icon, discKey, border, ringFraction, ringColorKey);
    }

    /// <summary>
    /// Sets the "you" card to a status — card border colour, icon disc and
    /// progress ring.
    /// </summary>
    private void ApplyYouStatus(MenuIcon icon, string discKey, Color border,
                               double? ringFraction, string ringColorKey)
    {
        // The drawables are plain objects behind graphics views. Invalidate after the field
        // changes is what makes the icon and ring redraw.
        YouCard.BorderColor     = border;
        youIconDrawable.Icon    = icon;
        youIconDrawable.DiscKey = discKey;
        YouIconView.Invalidate();
        youRingDrawable.Fraction = ringFraction;
        youRingDrawable.ColorKey = ringColorKey;
        YouRingView.Invalidate();
    }

    // ─────────────────────────────────────────────────────────────
    // Compact status rows (Boat / Live sync)
    // ─────────────────────────────────────────────────────────────

    private void RenderDeviceStatus(DateTime now)
    {
        var boatUrl = AppSettings.BoatServerUrl;
        var myId    = AppSettings.MyCrewId;

        string crewLine;
        if (myId is null)
        {
            crewLine = "No profile";
        }
        else
        {
            // Uses the same two-step lookup as RenderYouCard: the loaded crew first, then all
            // known crew on disk.
            var me = crew.FirstOrDefault(c => c.Id == myId) ??
                     FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == myId);
            crewLine = me is null ? "Profile missing" : "You: " + me.DisplayName;
        }

        // While the local boat server runs, the row adds whether this device hosts its own boat or
        // a copy mirrored from another device.
        DeviceStatusLabel.Text = BoatServer.IsRunning
            ? $"{crewLine} · {(Capabilities.MirrorsAnotherDevicesBoat ? "hosting a copy" : "hosting")}"
            : crewLine;

        // Sync status is two-part: cloud sharing health and live boat WiFi
        // sync. Setup lives in Settings ▸ Sharing, not here.
        var syncBits = new List<string>();

        bool cloudOn = false;
        // Cloud status is checked only when a boat id is set. A null HomeStatus leaves cloudOn
        // false, and that also suppresses the WiFi part.
        if (AppSettings.BoatId is { } cloudBoat)
        {
            var cloud = CloudSync.HomeStatus(cloudBoat, DateTime.UtcNow);
            if (cloud is not null)
            {
                // Adds a pointer to the Settings screen when the sync needs attention.
                if (CloudSync.SyncNeedsAttention(cloudBoat)) cloud += " (see Settings ▸ Sharing)";
                syncBits.Add(cloud);
                cloudOn = true;
            }
        }
        // Boat WiFi shows only alongside cloud sharing, once a sync has been tried.
        if (cloudOn && !string.IsNullOrWhiteSpace(boatUrl) && BoatSyncService.WifiLastTriedAt is not null)
            syncBits.Add(BoatSyncService.WifiLastFailed ? "boat WiFi sync failed" : "synced with boat WiFi");

        // The row hides when both parts are absent rather than showing an empty label.
        SyncStatusLabel.Text = string.Join(" · ", syncBits);
        SyncStatusLabel.IsVisible = syncBits.Count > 0;

        // Refresh the identity seal as sync state moves.
        IdentityIconView.Invalidate();
    }

    /// <summary>"17:00" within the next 24 h, otherwise "Thu 21 Jul 17:00" so a
    /// window that straddles today/tomorrow is unambiguous.</summary>
    private static string StatedTime(DateTime at, DateTime now) =>
        (at - now).Duration() < TimeSpan.FromHours(24) ? TimeFormat.Short(at) : TimeFormat.WithDate(at);

    /// <summary>Two details, one row normally; when either time is more than a
    /// day away the pair stacks instead.</summary>
    private static string JoinTimePair(string first, string second, DateTime a, DateTime b, DateTime now) =>
        (a - now).Duration() >= TimeSpan.FromHours(24) || (b - now).Duration() >= TimeSpan.FromHours(24)
            ? first + "\n" + second
            : first + " · " + second;

    /// <summary>
    /// Fills the conditions grid in order: clock line, race timing, sun and moon events, moon
    /// phase, tidal range, and next and current tide. Then it hands off to the eye-spy and rivals
    /// cards. `elapsed` is negative before the race start, and that sign picks the race-timing
    /// branch.
    /// </summary>
    private void RenderConditions(WatchSnapshot snap, DateTime now, DateTime raceStart)
    {
        var systemForTime = WatchSystemConfig.LoadFromPreferences();
        var timeLine = $"{now:ddd d MMM}  {TimeFormat.Short(now)}";
        // The boat-time suffix appears only when the device's zone differs. Offset is dereferenced
        // with `!`, so that check is taken to guarantee an offset.
        if (BoatClock.DeviceZoneDiffers(systemForTime))
            timeLine += "  · boat time (" + BoatClock.Describe(BoatClock.Offset(systemForTime)!.Value) + ")";
        CondTimeLabel.Text = timeLine;

        var elapsed = now - raceStart;

        // With no race start configured, the label shows the next upcoming race from disk. Races
        // with no date are skipped. Date plus StartTime must still be ahead: 21 Jul with 17:00
        // gives 21 Jul 17:00, compared against now.
        if (!systemForTime.HasRaceStart)
        {
            CondElapsedTitleLabel.IsVisible = false;
            CondElapsedIconView.IsVisible = false;
            var nextRace = FileManager.LoadUpcomingRaces()
                .Where(r => r.Date != default && r.Date.Date + r.StartTime > now)
                .OrderBy(r => r.Date.Date + r.StartTime)
                .FirstOrDefault();
            if (nextRace is null)
            {
                CondElapsedLabel.Text = "No race set up";
            }
            else
            {
                var start = nextRace.Date.Date + nextRace.StartTime;
                var name = string.IsNullOrWhiteSpace(nextRace.Name) ? "Next race" : nextRace.Name;
                CondElapsedLabel.Text = $"{name} in {WatchQueue.FormatCountdown(start - now)} ({start:ddd d MMM})";
            }
        }
        else if (elapsed < TimeSpan.Zero)
        {
            // Before the start, a future boat call is listed before the start, and a passed one
            // after it. StatedTime and JoinTimePair switch to dated, stacked text when either time
            // is a day or more away.
            CondElapsedTitleLabel.IsVisible = false;
            CondElapsedIconView.IsVisible = false;

            // Show the boat call alongside the start when it's set; once it
            // has passed, it follows the start as "boat call was".
            if (systemForTime.EffectiveBoatCall is { } callDt && callDt > now)
                CondElapsedLabel.Text = JoinTimePair(
                    "Boat call " + StatedTime(callDt, now), "Start " + StatedTime(raceStart, now), callDt, raceStart, now);
            else if (systemForTime.EffectiveBoatCall is { } lateCall)
                CondElapsedLabel.Text = JoinTimePair(
                    "Start " + StatedTime(raceStart, now), "boat call was " + StatedTime(lateCall, now), raceStart, lateCall, now);
            else
                CondElapsedLabel.Text = "Start " + StatedTime(raceStart, now);
        }
        else
        {
            // After the start, the title and icon return and the label counts the time since the
            // start.
            CondElapsedTitleLabel.IsVisible = true;
            CondElapsedIconView.IsVisible = true;
            CondElapsedLabel.Text = WatchQueue.FormatCountdown(elapsed);
        }

        var systemForSun = WatchSystemConfig.LoadFromPreferences();
        // A position of exactly 0°, 0° counts as unset, and the sun and moon labels then ask for a
        // location instead of showing a dash.
        bool hasLocForSun = !(systemForSun.LatitudeDeg == 0 && systemForSun.LongitudeDeg == 0);
        string locPrompt = hasLocForSun ? "" : "needs location";

        var nextSun = snap.NextSunEvent;
        if (nextSun != null)
        {
            // Any kind other than Sunrise gets the down arrow. The moon label below works the same
            // way with MoonRise.
            var arrow = nextSun.Kind == WatchEventKind.Sunrise ? "↑" : "↓";
            CondSunLabel.Text = $"{arrow} {TimeFormat.Short(nextSun.At)}";
        }
        else
        {
            CondSunLabel.Text = hasLocForSun ? "—" : locPrompt;
        }

        var nextMoon = snap.NextMoonEvent;
        if (nextMoon != null)
        {
            var arrow = nextMoon.Kind == WatchEventKind.MoonRise ? "↑" : "↓";
            CondMoonLabel.Text = $"{arrow} {TimeFormat.Short(nextMoon.At)}";
        }
        else
        {
            CondMoonLabel.Text = hasLocForSun ? "—" : locPrompt;
        }

        // The phase comes from the time alone. The hemisphere flag comes from the sign of
        // EffectiveLatitude, so a latitude of 0 counts as northern.
        var moonNow = MoonCalc.PhaseAt(now);
        moonPhase.Illumination      = moonNow.Illumination;
        moonPhase.Waxing            = moonNow.Waxing;
        moonPhase.SouthernHemisphere = systemForSun.EffectiveLatitude < 0;
        MoonPhaseView.Invalidate();
        SemanticProperties.SetDescription(MoonPhaseView, "Moon phase: " + moonNow.Name);

        // Spring/neap position and trend, from the moon's phase.
        tidalRange.Position = MoonCalc.TideRangePosition(moonNow.Fraction);
        tidalRange.Building = MoonCalc.TideRangeBuilding(moonNow.Fraction);
        TidalRangeView.Invalidate();
        // An empty range name falls back to "between springs and neaps" in the spoken description.
        var rangeName = MoonCalc.TideRangeName(moonNow.Fraction);
        SemanticProperties.SetDescription(TidalRangeView,
            "Tidal range: " + (rangeName.Length > 0 ? rangeName : "between springs and neaps")
            + ", " + (tidalRange.Building ? "building toward springs" : "easing toward neaps"));

        // Next tide: the next HW or LW from the stored tide table, tinted by type.
        TideEntry? nextTide = null;
        // A failure while loading or windowing the tide table is logged and treated as no tide, so
        // the rest of the card still renders.
        try { nextTide = TideWindow.FutureWithLastPast(FileManager.LoadTides(), now).FirstOrDefault(td => td.Time > now); }
        catch (Exception ex) { CrashLog.Record("Home next tide", ex); }
        if (nextTide != null)
        {
            var code = nextTide.Kind == TideKind.High ? "HW" : "LW";
            CondTideLabel.Text = $"{code} {TimeFormat.Short(nextTide.Time)}";
            // A dynamic resource lets the colour follow changes to the resource, such as a theme
            // switch.
            CondTideLabel.SetDynamicResource(Label.TextColorProperty, TideInfo.GaugeKey(nextTide.Kind));
        }
        else
        {
            CondTideLabel.Text = "—";
        }
        RenderCurrentTide(now);

        // The key, icon and value hide together, and the row height goes to zero, so the grid
        // leaves no gap.
        var hasTide = nextTide != null;
        CondTideKeyLabel.IsVisible = hasTide;
        CondTideIconView.IsVisible = hasTide;
        CondTideLabel.IsVisible = hasTide;
        // Collapse the tide row when there's no tide to show.
        ConditionsGrid.RowDefinitions[Grid.GetRow(CondTideLabel)].Height =
            hasTide ? GridLength.Auto : new GridLength(0);

        // Passes the settings loaded for sun and moon as the position source for sightings.
        RenderEyeSpy(snap, now, systemForSun);
        RenderRivalsCard(now, raceStart, elapsed);
    }

    /// <summary>
    /// Where the tide is now: a column gauge that fills up on the flood and
    /// down on the ebb, plus a label with the direction and estimated height.
    /// </summary>
    private void RenderCurrentTide(DateTime now)
    {
        // `last` is the first entry at or before now and `next` the first after it. Both depend on
        // the order of the window that FutureWithLastPast returns.
        TideEntry? last = null, next = null;
        try
        {
            var window = TideWindow.FutureWithLastPast(FileManager.LoadTides(), now);
            last = window.FirstOrDefault(t => t.Time <= now);
            next = window.FirstOrDefault(t => t.Time > now);
        }
        catch (Exception ex) { CrashLog.Record("Home current tide", ex); }

        var rising = TideInfo.IsRising(last, next);
        // IsRising returns null when the direction can't be told. That case, or having no next
        // extremum, hides both the label and the column.
        if (rising is not bool rise || next == null)
        {
            CondTideNowLabel.IsVisible = false;
            TideColumnView.IsVisible = false;
            return;
        }

        // Column fill; hidden when there's no fraction to draw.
        if (TideInfo.FractionNow(last, next, now) is double f)
        {
            tideColumn.Fraction = f;
            tideColumn.Flooding = rise;
            TideColumnView.Invalidate();
            SemanticProperties.SetDescription(TideColumnView,
                $"Tide {(rise ? "flooding" : "ebbing")}, {Math.Round((rise ? f : 1 - f) * 100)} percent done");
            TideColumnView.IsVisible = true;
        }
        else
        {
            TideColumnView.IsVisible = false;
        }

        // Tide height from a stored height series covering the two
        // surrounding extrema, when there is one.
        double? heightM = null;
        try
        {
            var series = FileManager.TideHeightsFor(new[] { last, next }.OfType<TideEntry>());
            // The stored series is used only when both extrema carry heights. Otherwise the
            // estimate from the two extrema fills in.
            if (series is not null && last?.HeightM is not null && next!.HeightM is not null)
                heightM = series.HeightAt(now);
        }
        catch (Exception ex) { CrashLog.Record("Home tide height", ex); }

        // No series → estimated from the two extrema.
        heightM ??= TideInfo.HeightNowM(last, next, now);

        // The result is the direction alone, or the direction plus a height to one decimal in the
        // user's length unit, such as "Flooding ~2.4" followed by the unit label.
        CondTideNowLabel.Text =
            $"{(rise ? "Flooding" : "Ebbing")}"
            + (heightM is double d ? $" ~{AppSettings.MetresToDisplay(d):0.0} {AppSettings.LengthUnitLabel}" : "");
        // Rising water takes the high-water gauge colour and falling water the low-water one,
        // matching the next-tide label's tinting.
        CondTideNowLabel.SetDynamicResource(Label.TextColorProperty, TideInfo.GaugeKey(rise ? TideKind.High : TideKind.Low));
        SemanticProperties.SetDescription(CondTideNowLabel, "Current tide: " + CondTideNowLabel.Text);
        CondTideNowLabel.IsVisible = true;
    }

    // ─────────────────────────────────────────────────────────────
    // Conditions — planets at night, what shows lights
    // ─────────────────────────────────────────────────────────────

    private void RenderEyeSpy(WatchSnapshot snap, DateTime now, WatchSystemConfig config)
    {
        // Sightings need a position; without a fix the empty-list notes stay hidden.
        double lat = config.EffectiveLatitude;
        double lon = config.EffectiveLongitude;
        // Any non-zero coordinate counts as a fix, the same test as the sun and moon location
        // check.
        bool hasFix = lat != 0 || lon != 0;

        // Planets up all night show their UpLabel. Every other planet uses its arrow and the time
        // in At, which is dereferenced with `!`.
        var planets = WatchQueue.PlanetsVisibleTonight(now, lat, lon)
            .Select(s => new EyePlanetRow
            {
                Name = s.Name,
                When = s.UpAllNight ? s.UpLabel : s.Arrow + " " + TimeFormat.Short(s.At!.Value),
                LookHint = s.LookHint,
            })
            .ToList();
        BindableLayout.SetItemsSource(EyePlanetsList, planets);
        EyePlanetsEmptyLabel.IsVisible = hasFix && planets.Count == 0;

        // The distance is rounded with Math.Round's default banker's rounding, so 12.6 km shows
        // "13 km" and 12.5 km shows "12 km".
        var lights = NavLights.Nearest(lat, lon, 4, 75).Select(x => new EyeLightRow
        {
            Name     = x.Light.Name,
            Light    = x.Light.Light,
            Distance = $"{Math.Round(x.Km)} km",
        }).ToList();
        BindableLayout.SetItemsSource(EyeLightsList, lights);
        // The empty-list notes show only with a fix, so a missing position never reads as nothing
        // being visible.
        EyeLightsEmptyLabel.IsVisible = hasFix && lights.Count == 0;

        // Shown only for courses that keep watches, and only with a position
        // or planets to list.
        EyeSpyCard.IsVisible = CourseTypes.RequiresWatchKeeping(config.CourseType)
            && (hasFix || planets.Count > 0);
    }
}
