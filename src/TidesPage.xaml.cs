/*
 * Shows the stored tides as a list of cards, a drawn tide curve with a movable cursor, and a top
 * card with the current state, location and source. It also lets the user add or delete tides and
 * change or clear the tides location. Refresh is the one redraw path: it reloads the tides, builds
 * the list rows, then calls RefreshTopCard, RefreshCurve and the switch sync. Every edit, location
 * change and outside change event ends in Refresh. The curve's state lives in _curve, whose Cursor
 * is read by the step buttons, the touch handler and the readout. Change events are subscribed in
 * OnAppearing and dropped in OnDisappearing, so a hidden page does no redraws.
 */
using System.Linq;

namespace SyneVan;

public partial class TidesPage : ContentPage
{
    // Set while the switch is moved from code rather than by a touch, or the handler would write
    // the preference back and set it again for nothing.
    private bool _syncingChartSwitch;
    /// <summary>
    /// Created once and only refilled by RefreshCurve, so a cursor the user placed survives each
    /// refresh as long as it can still be read on the new curve.
    /// </summary>
    private readonly TideCurveDrawable _curve = new();

    /// <summary>
    /// The add form starts at today, the current time and the first kind, the same values
    /// ResetNewFields restores after an add or a cancel.
    /// </summary>
    public TidesPage()
    {
        InitializeComponent();
        TidesList.ItemTemplate = new DataTemplate(CreateTideCard);
        FloatingAdd.Attach(this, AddEntryButton, AddEntryCard);
        NewDatePicker.Date = DateTime.Today;
        NewTimePicker.Time = DateTime.Now.TimeOfDay;
        NewKindPicker.SelectedIndex = 0;
        TideCurveView.Drawable = _curve;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Follow the 12h/24h setting each time the page is shown.
        NewTimePicker.Format = TimeFormat.PickerFormat;
        Refresh();
        // Removing before adding keeps exactly one subscription even if OnAppearing runs twice
        // without OnDisappearing between, so one change never causes two refreshes.
        TideRefresh.Changed -= OnTidesChanged;
        TideRefresh.Changed += OnTidesChanged;
        // The curve and the night shading paint in palette colours, which differ per theme.
        ThemeService.PaletteChanged -= OnTidesChanged;
        ThemeService.PaletteChanged += OnTidesChanged;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        TideRefresh.Changed -= OnTidesChanged;
        ThemeService.PaletteChanged -= OnTidesChanged;
    }

    // The tides or the palette changed; redraw the page on the UI thread.
    private void OnTidesChanged()
    {
        // A failure inside the dispatched callback is logged to CrashLog and the page keeps
        // whatever it showed before.
        Dispatcher.Dispatch(() =>
        {
            try { Refresh(); }
            catch (Exception ex) { CrashLog.Record("Tides page (update)", ex); }
        });
    }

    // ---- refresh ---------------------------------------------------------

    private void Refresh()
    {
        // Now is read once, so the list rows, the top card and the curve all compare against the
        // same instant.
        DateTime now = DateTime.Now;
        List<TideEntry> window = TideWindow.FutureWithLastPast(FileManager.LoadTides(), now);
        // Last is the first window entry at or before now and next is the first after it; either
        // is null when no such entry exists, and those nulls are passed on as they are.
        TideEntry? last = window.FirstOrDefault(t => t.Time <= now);
        TideEntry? next = window.FirstOrDefault(t => t.Time > now);

        // Colours are resolved on every refresh, so the rows pick up a palette change; the literal
        // colours are used only when the resource key is missing.
        Color surface = Resolve("BrandSurface", Color.FromArgb("#11314B"));
        Color stroke = Resolve("BrandStroke", Color.FromArgb("#1F4B6B"));
        bool? rising = TideInfo.IsRising(last, next);

        // Rows are marked by reference, so only the exact objects found above are flagged as last
        // and next, even if another entry shares the same time.
        TidesList.ItemsSource = window.Select(t => new TideRow(
            t, now, surface, stroke,
            ReferenceEquals(t, last), ReferenceEquals(t, next), rising)).ToList();

        RefreshTopCard(window, last, next, now);
        RefreshCurve(now);
        SyncShowTidesOnChartSwitch();
    }

    // The graph card shows the same span as the list: the last high or low and everything ahead.
    private void RefreshCurve(DateTime now)
    {
        var config = WatchSystemConfig.LoadFromPreferences();

        // The curve reloads the tides and takes its own window from TideCurveDrawable.Window
        // rather than reusing the list's window.
        var window = TideCurveDrawable.Window(FileManager.LoadTides(), now);
        // A curve needs two points, so with fewer than two tides the card is hidden and nothing
        // else below runs; for example, a single stored tide leaves no graph.
        CurveCard.IsVisible = window.Count >= 2;
        if (window.Count < 2) return;

        // The dark hours, from sunset to sunrise, shaded behind the curve. A night only counts
        // where both can be read.
        var night = new List<(DateTime From, DateTime To)>();
        double lat = config.TidesLatitude, lon = config.TidesLongitude;
        // Latitude and longitude both zero are treated as no position, so no shading is computed.
        if (lat != 0 || lon != 0)
        {
            // An exception here is logged and the curve still draws, with any nights already
            // collected before the failure.
            try
            {
                // Days run from the day before the first tide to the day of the last, so a night
                // that began before the first tide is still covered. Each day's sunset pairs with
                // the next day's sunrise. For example, tides from Tuesday 03:00 to Thursday 18:00
                // check the nights starting Monday, Tuesday, Wednesday and Thursday.
                for (DateTime day = window[0].Time.Date.AddDays(-1); day <= window[^1].Time.Date; day = day.AddDays(1))
                {
                    DateTime? set = SunCalc.Compute(day, lat, lon).Sunset;
                    DateTime? rise = SunCalc.Compute(day.AddDays(1), lat, lon).Sunrise;
                    // A night is kept only when both times exist and sunrise falls after sunset.
                    if (set is { } s && rise is { } r && r > s) night.Add((s, r));
                }
            }
            catch (Exception ex) { CrashLog.Record("Tides page (night)", ex); }
        }

        _curve.Tides = window;
        // Heights may be null; together with the tides' own HeightM it picks which of the three
        // captions below applies.
        _curve.Heights = FileManager.TideHeightsFor(window);
        _curve.Now = now;
        // A cursor that has fallen off the curve goes back to now.
        if (_curve.Cursor is { } c && _curve.ReadAt(c) == null) _curve.Cursor = null;
        _curve.Night = night;
        _curve.HeightText = HeightText;
        TideCurveView.Invalidate();
        UpdateCurveReadout();

        // The caption says what the curve was drawn from.
        bool heights = window.All(t => t.HeightM != null);
        CurveCaption.Text = heights && _curve.Heights != null
            ? "Drawn from the tide's predicted height every half hour, so a double high water or a stand shows as it really is, with the dark hours shaded. Drag along the curve, or use the buttons, to read the height at any time."
            : heights
                ? "Drawn to scale from the heights, with the dark hours shaded. Drag along the curve, or use the buttons, to read the height at any time."
                : "Heights aren't known for these tides, so every high sits at the top and every low at the bottom. Drag along the curve, or use the buttons, to read the state of the tide at any time.";
        // Screen readers get the window as a spoken list of high or low with its time, in window
        // order.
        SemanticProperties.SetDescription(TideCurveView,
            "Tide curve: " + string.Join(", ", window.Select(t => (t.Kind == TideKind.High ? "high" : "low") + " at " + TimeFormat.Short(t.Time))));
    }

    // ---- reading the curve -----------------------------------------------

    // A touch moves the cursor to the time under the finger.
    private void OnCurveTouched(object? sender, TouchEventArgs e)
    {
        try
        {
            // Touches with no point, or arriving before the view has a width, are ignored; a null
            // from TimeAtX also leaves the cursor where it was.
            if (e.Touches.Length == 0 || TideCurveView.Width <= 0) return;
            if (_curve.TimeAtX(e.Touches[0].X, (float)TideCurveView.Width) is { } t)
                MoveCursor(t);
        }
        catch (Exception ex) { CrashLog.Record("Tides page (curve touch)", ex); }
    }

    /// <summary>
    /// The buttons move the cursor a quarter hour at a time.
    /// </summary>
    private void OnCursorBack(object? sender, EventArgs e) => StepCursor(-15);
    private void OnCursorForward(object? sender, EventArgs e) => StepCursor(15);

    private void OnCursorNow(object? sender, EventArgs e)
    {
        // A null cursor means the readout and the drawing both follow _curve.Now.
        _curve.Cursor = null;
        TideCurveView.Invalidate();
        UpdateCurveReadout();
    }

    private void StepCursor(int minutes)
    {
        // Without a span the buttons do nothing. The step starts from the cursor, or from now when
        // none is set, and is clamped to the span: a cursor 10 minutes before the end, stepped
        // forward 15, lands exactly on the end.
        if (_curve.Span is not { } span) return;
        DateTime start = span.Item1, end = span.Item2;
        DateTime t = (_curve.Cursor ?? _curve.Now).AddMinutes(minutes);
        MoveCursor(t < start ? start : t > end ? end : t);
    }

    /// <summary>
    /// Every cursor change goes through here, so the drawing and the readout stay in step.
    /// </summary>
    private void MoveCursor(DateTime t)
    {
        _curve.Cursor = t;
        TideCurveView.Invalidate();
        UpdateCurveReadout();
    }

    // Where the tide is — whether it's coming in or going out, how deep, and how much of the tide
    // is done — at the cursor, or now when no cursor is set.
    private void UpdateCurveReadout()
    {
        DateTime t = _curve.Cursor ?? _curve.Now;
        // When the time can't be read on the curve, the readout is blanked rather than left
        // showing an older reading.
        if (_curve.ReadAt(t) is not { } reading)
        {
            CurveReadout.Text = "";
            return;
        }
        var (fraction, flooding, depth) = reading;

        // A set cursor also shows its weekday, since it can lie on another day. The parts join
        // with " · ", and a fraction of 0.404 rounds to "40% done".
        var parts = new List<string> { (_curve.Cursor == null ? "Now " : t.ToString("ddd ")) + TimeFormat.Short(t) };
        parts.Add(flooding ? "flooding" : "ebbing");
        // Depth is optional and is left out when the reading has none.
        if (depth is { } d) parts.Add("~" + HeightText(d));
        parts.Add($"{Math.Round(fraction * 100)}% done");

        CurveReadout.Text = string.Join(" · ", parts);
        SemanticProperties.SetDescription(CurveReadout, CurveReadout.Text);
    }

    private void SyncShowTidesOnChartSwitch()
    {
        // The switch follows the stored setting each time the page refreshes, so a change made
        // elsewhere shows here.
        _syncingChartSwitch = true;
        ShowTidesOnChartSwitch.IsToggled = WatchSystemConfig.LoadFromPreferences().ShowTidesOnChart;
        _syncingChartSwitch = false;
    }

    private void OnShowTidesOnChartToggled(object? sender, ToggledEventArgs e)
    {
        if (_syncingChartSwitch) return;
        if (AppSettings.ShowTidesOnChart != e.Value)
            AppSettings.ShowTidesOnChart = e.Value;
    }

    // ---- changing the location -------------------------------------------

    private void OnChangeLocationClicked(object? sender, EventArgs e)
    {
        // Prefill what is set today so "Change" is editing rather than starting again.
        var config = WatchSystemConfig.LoadFromPreferences();
        // The prefill is the stored name, or the coordinates to at most three decimals when no
        // name was kept; for example, 50.3627, -4.1523 shows as 50.363, -4.152. With no location
        // set the box is empty.
        LocationEntry.Text = config.HasTidesLocation
            ? (string.IsNullOrWhiteSpace(config.TidesLocationName)
                ? $"{config.TidesLatitude:0.###}, {config.TidesLongitude:0.###}"
                : config.TidesLocationName)
            : "";
        SetLocationFormOpen(true);
    }

    private void OnCancelLocationClicked(object? sender, EventArgs e) => SetLocationFormOpen(false);

    private void SetLocationFormOpen(bool open)
    {
        LocationForm.IsVisible = open;
        ChangeLocationButton.IsVisible = !open;
        // Clear is offered only while the form is open and only when a location is set.
        ClearLocationButton.IsVisible = open && WatchSystemConfig.LoadFromPreferences().HasTidesLocation;
    }

    private async void OnSetLocationClicked(object? sender, EventArgs e)
    {
        try
        {
            // Surrounding spaces are dropped, so a box holding only spaces counts as empty.
            string typed = LocationEntry.Text?.Trim() ?? "";
            if (typed.Length == 0)
            {
                await Dialogs.ShowAlert(this, "Change location", "Type a place name, or a position such as 50.36, -4.15.", "OK");
                return;
            }

            double lat, lon;
            string name = "";
            // A position typed directly is stored without a name; anything else is looked up.
            if (!TideLocationParse.TryParse(typed, out lat, out lon))
            {
                // The button is disabled during the lookup so a second tap can't start another
                // one; the finally turns it back on along every path, including place not found.
                SetLocationButton.IsEnabled = false;
                try
                {
                    // Bias towards the current location, so a name that is not unique finds the one
                    // that is meant.
                    var config = WatchSystemConfig.LoadFromPreferences();
                    // Both effective coordinates zero count as unknown, so the lookup runs without
                    // a bias.
                    var near = config.EffectiveLatitude == 0 && config.EffectiveLongitude == 0
                        ? ((double lat, double lon)?)null
                        : (config.EffectiveLatitude, config.EffectiveLongitude);
                    var found = await PlaceGeocoder.ResolveAsync(typed, near);
                    if (found == null)
                    {
                        await Dialogs.ShowAlert(this, "Place not found",
                            "Couldn't find that place. A place name needs internet to look it up; without a signal type a position instead, such as 50.36, -4.15.", "OK");
                        return;
                    }
                    (lat, lon) = found.Value;
                    // Store the typed name in title case.
                    name = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(typed.ToLowerInvariant());
                }
                finally { SetLocationButton.IsEnabled = true; }
            }

            // Position and name are written together, so a typed position also clears any earlier
            // name, because name stays empty on that path.
            AppSettings.TidesLatitudeDeg = lat;
            AppSettings.TidesLongitudeDeg = lon;
            AppSettings.TidesLocationName = name;

            // The config is read back after writing, so the reload below sees the new place.
            var updated = WatchSystemConfig.LoadFromPreferences();
            SetLocationFormOpen(false);
            Refresh();
            await LoadTidesForNewPlaceAsync(updated);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Tides page (change location)", ex);
            SetLocationButton.IsEnabled = true;
        }
    }

    private async void OnClearLocationClicked(object? sender, EventArgs e)
    {
        try
        {
            // Null coordinates and an empty name remove the tides location; the same refresh and
            // reload then run as after a change.
            AppSettings.TidesLatitudeDeg = null;
            AppSettings.TidesLongitudeDeg = null;
            AppSettings.TidesLocationName = "";

            var updated = WatchSystemConfig.LoadFromPreferences();
            SetLocationFormOpen(false);
            Refresh();
            await LoadTidesForNewPlaceAsync(updated);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Tides page (clear location)", ex);
        }
    }

    // After a place change only WorldTides is reloaded; with any other source the tides stay
    // as they were and the user is told why.
    private async Task LoadTidesForNewPlaceAsync(WatchSystemConfig config)
    {
        // Pick chooses the source from the new config and the stored tides, and only the
        // WorldTides case fetches anything.
        var source = TideRefresh.Pick(config, FileManager.LoadTides());

        if (source != TideRefresh.Source.WorldTides)
        {
            await Dialogs.ShowAlert(this, "Location changed",
                source == TideRefresh.Source.Noaa
                    ? "Your tides come from a NOAA station, which follows its station ID in Settings ▸ Data sources, so they haven't changed."
                    : "The tides on this page are still the ones you had. Set up WorldTides in Settings ▸ Data sources to load tides for this place.",
                "OK");
            return;
        }

        // Refresh runs again after the fetch, so the new tides are on the page before the result
        // message appears.
        var result = await TideRefresh.WorldTidesAsync(placeJustChanged: true);
        Refresh();
        await Dialogs.ShowAlert(this, "Location changed", result.Message, "OK");
    }

    // ---- amber notice and location/source line --------------------------

    private void RefreshTopCard(List<TideEntry> shown, TideEntry? last, TideEntry? next, DateTime now)
    {
        var config = WatchSystemConfig.LoadFromPreferences();

        LocationLabel.Text = "Location: " + TideLocationLabel.Describe(config);

        string? nowLine = TideInfo.NowLine(last, next, now, HeightText, TimeFormat.Short);
        NowLabel.Text = nowLine ?? "";
        NowLabel.IsVisible = nowLine != null;

        // The source line uses the last entry in the shown list that carries a source.
        var shownWithSource = shown.LastOrDefault(t => t.Source != null);
        SourceLabel.Text = shownWithSource == null ? "" : "Showing: " + shownWithSource.Source;
        SourceLabel.IsVisible = shownWithSource != null;

        double lat = config.TidesLatitude, lon = config.TidesLongitude;
        // Warn when the tides shown were fetched for somewhere other than the current location.
        bool moved = shownWithSource is { SourceLat: { } sLat, SourceLon: { } sLon }
            && (lat != 0 || lon != 0)
            && (config.HasTidesLocation
                ? TideFetchLimit.IsOtherPlace(sLat, sLon, lat, lon)
                : TideInfo.HasMoved(sLat, sLon, lat, lon));
        MovedLabel.Text = moved ? $"These were fetched for {TideInfo.Position(shownWithSource!.SourceLat!.Value, shownWithSource!.SourceLon!.Value)}. The location above is different now — refresh in Settings ▸ Data sources." : "";
        MovedLabel.IsVisible = moved;
    }

    // ---- styling ---------------------------------------------------------

    // Looks a colour up in the app's resources, falling back when it is missing.
    private static Color Resolve(string key, Color fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var color) == true && color is Color c ? c : fallback;

    private static Color Blend(Color baseColor, Color accent, float weight) => new(
        baseColor.Red + (accent.Red - baseColor.Red) * weight,
        baseColor.Green + (accent.Green - baseColor.Green) * weight,
        baseColor.Blue + (accent.Blue - baseColor.Blue) * weight);

    /// <summary>
    /// Heights are held in metres and shown converted, with one decimal and the unit label; for
    /// example, 2.14 in the display unit shows as 2.1.
    /// </summary>
    private static string HeightText(double metres) =>
        $"{AppSettings.MetresToDisplay(metres):0.0} {AppSettings.LengthUnitLabel}";

    // ---- editing ---------------------------------------------------------

    private void OnAddClicked(object? sender, EventArgs e)
    {
        // The entry's time is the picked date plus the picked time, both read through
        // PickerValues.
        TimeSpan time = PickerValues.TimeOrZero(NewTimePicker);
        DateTime when = PickerValues.DateOrToday(NewDatePicker) + time;
        // Index 1 gives Low; any other index, including 0, gives High.
        TideKind kind = NewKindPicker.SelectedIndex == 1 ? TideKind.Low : TideKind.High;

        var all = FileManager.LoadTides();
        all.Add(new TideEntry { Time = when, Kind = kind });
        // The whole list is saved sorted by time, so a new entry lands in order among the rest.
        FileManager.SaveTides(all.OrderBy(t => t.Time).ToList());

        // The fields are reset before the form closes, so it next opens at the current date and
        // time.
        ResetNewFields();
        SetAddFormOpen(false);
        Refresh();
    }

    private void SetAddFormOpen(bool open)
    {
        AddEntryCard.IsVisible = open;
        AddEntryButton.IsVisible = !open;
    }

    private void OnShowAddFormClicked(object? sender, EventArgs e) => SetAddFormOpen(true);

    private void OnCancelAddClicked(object? sender, EventArgs e)
    {
        ResetNewFields();
        SetAddFormOpen(false);
    }

    private void ResetNewFields()
    {
        NewDatePicker.Date = DateTime.Today;
        NewTimePicker.Time = DateTime.Now.TimeOfDay;
        NewKindPicker.SelectedIndex = 0;
    }

    private async void OnOnlineSourcesClicked(object? sender, EventArgs e)
        => await Navigation.PushAsync(new SettingsDataPage());

    private void OnDeleteClicked(object? sender, EventArgs e)
    {
        // Only a button whose BindingContext is a TideRow deletes anything.
        if (sender is not Button { BindingContext: TideRow row }) return;

        var all = FileManager.LoadTides();
        // The tides are reloaded, so entries are matched by time and kind rather than by
        // reference; every stored entry with that time and kind is removed, duplicates included.
        all.RemoveAll(t => t.Time == row.Entry.Time && t.Kind == row.Entry.Kind);
        FileManager.SaveTides(all);
        Refresh();
    }
}
