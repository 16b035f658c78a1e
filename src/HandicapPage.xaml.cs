/*
 * Shows a live handicap ladder for the current race and keeps it up to date. Competitors are
 * loaded from disk when the page appears, then narrowed by race entry, class filter and search in
 * RefreshStandings. HandicapCalc ranks them, ApplySort sets the display order, and
 * BuildStandingsTable draws them cell by cell into StandingsGrid. A 30-second dispatcher timer and
 * the window's Resumed event both trigger RefreshStandings, and each speed-over-ground fetch
 * triggers a second redraw when it completes. The view choices held in fields survive those
 * redraws, and the finish-speed controls and home-rival checkboxes write their changes to
 * AppSettings and the competitor file.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Devices;

namespace SyneVan;

public partial class HandicapPage : ContentPage
{
    /// <summary>
    /// Replaced wholesale from FileManager on every OnAppearing; the rival checkboxes edit these
    /// same objects and save the whole list back.
    /// </summary>
    private List<Competitor> competitors = new();
    private string searchText = "";
    private string classFilter = ""; // boat class; "" = every class
    private int sortMode = 2; // Boat A–Z = 1, Rating = 2, default Rating — sortIndex = sortMode - 1
    private bool sortDescending = true; // Reverse checkbox
    private readonly List<Border> rowCells = new(); // every cell in the row currently being built, tap-wired
    /// <summary>
    /// Built once, on first appearance, and afterwards only stopped and restarted, so its Tick
    /// handler is attached a single time.
    /// </summary>
    private IDispatcherTimer? tickTimer;
    private Microsoft.Maui.Controls.Window? subscribedWindow; // phone sleep / alt-tab: the tick timer stops while the window is stopped and the table redraws when it resumes

    public HandicapPage()
    {
        InitializeComponent();
        // Puts the picker on the default sort (index 1, Rating) so it agrees with sortMode before
        // the user picks anything.
        SortPicker.SelectedIndex = sortMode - 1;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // When the gate fails, the method returns before boats are loaded or the timer is started,
        // so nothing refreshes in the background.
        if (!await CurrentRaceGate.EnsureAsync(this))
            return;
        competitors = FileManager.LoadCompetitors();
        RebuildClassFilter();
        RefreshStandings();
        // Not awaited: the table is drawn straight away with the last known speed and drawn again
        // once the fetch finishes.
        RefreshSogAsync();
        tickTimer ??= BuildTickTimer();
        tickTimer.Start();

        var window = Window;
        // Subscribes only when the page is hosted in a different window than last time. It drops
        // the old window's handlers first so that window can no longer stop or restart the timer.
        if (window != null && subscribedWindow != window)
        {
            UnsubscribeWindow();
            subscribedWindow = window;
            window.Stopped += OnWindowStopped;
            window.Resumed += OnWindowResumed;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        tickTimer?.Stop();
        // Unsubscribing here means the next OnAppearing finds subscribedWindow null and adds the
        // Stopped and Resumed handlers again.
        UnsubscribeWindow();
    }

    private void OnWindowStopped(object? sender, EventArgs e) => tickTimer?.Stop();

    private void OnWindowResumed(object? sender, EventArgs e)
    {
        // Redraws before restarting the timer so standings computed before the sleep are replaced
        // at once rather than up to 30 seconds later.
        RefreshStandings();
        tickTimer?.Start();
    }

    private void UnsubscribeWindow()
    {
        if (subscribedWindow == null)
            return;
        subscribedWindow.Stopped -= OnWindowStopped;
        subscribedWindow.Resumed -= OnWindowResumed;
        subscribedWindow = null;
    }

    private IDispatcherTimer BuildTickTimer()
    {
        var t = Dispatcher.CreateTimer();
        // Every 30 seconds the ladder is redrawn for the new clock time and the speed is fetched
        // again, which redraws once more when it completes.
        t.Interval = TimeSpan.FromSeconds(30);
        t.Tick += (_, _) =>
        {
            RefreshStandings();
            RefreshSogAsync();
        };
        return t;
    }

    /// <summary>
    /// Redraws after the speed fetch so the SOG label and the distance sub-texts use the new
    /// reading.
    /// </summary>
    private async Task RefreshSogAsync()
    {
        await LocationService.RefreshSpeedAsync();
        RefreshStandings();
    }

    private async void OnGoToRaceEntryClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//raceentry");
    }

    private async void OnManageOtherBoatsClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//otherboats");
    }

    private async void OnGoToMarkPingClicked(object? sender, EventArgs e)
    {
        // A failed navigation is logged and shown with the exception's type and message instead of
        // escaping this async void handler.
        try
        {
            await Shell.Current.GoToAsync("//handicap/markping");
        }
        catch (Exception ex)
        {
            CrashLog.Record("Open Mark ping", ex);
            await Dialogs.ShowAlert(this, "Mark ping unavailable", $"Couldn't open Mark ping.\n\n{ex.GetType().Name}: {ex.Message}", "OK");
        }
    }

    private async void OnGoToGpsPingClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("//handicap/gpsping");
        }
        catch (Exception ex)
        {
            CrashLog.Record("Open GPS ping", ex);
            await Dialogs.ShowAlert(this, "GPS ping unavailable", $"Couldn't open GPS ping.\n\n{ex.GetType().Name}: {ex.Message}", "OK");
        }
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // A null value becomes empty, and an empty search makes Matches accept every boat.
        searchText = (e.NewTextValue ?? "").Trim();
        RefreshStandings();
    }

    /// <summary>
    /// Width at or above which the class filter, sort label, sort picker and Reverse box sit side
    /// by side in row 0.
    /// </summary>
    private const double FiltersOneRowWidth = 330;
    /// <summary>
    /// Null until the first measured layout, so the first real size always applies one of the two
    /// arrangements. After that, the grid is only rearranged when the width crosses the threshold:
    /// 320 gives two rows, 330 gives one.
    /// </summary>
    private bool? filtersOneRow;

    private void OnFiltersSizeChanged(object? sender, EventArgs e)
    {
        static void Place(View view, int row, int column, int span)
        {
            Grid.SetRow(view, row);
            Grid.SetColumn(view, column);
            Grid.SetColumnSpan(view, span);
        }

        if (FiltersGrid.Width <= 0)
            return; // still unmeasured — whichever layout we use, it'd be three controls squeezed into nothing
        var oneRow = FiltersGrid.Width >= FiltersOneRowWidth;
        if (filtersOneRow == oneRow)
            return;
        filtersOneRow = oneRow;

        // One row: the controls take columns 1 to 4 of row 0. Two rows: the class filter spans
        // columns 1 to 4 of row 0, and the sort label, picker (spanning columns 1 to 3) and
        // Reverse box move to row 1, with 8 units between the rows.
        if (oneRow)
        {
            Place(ClassFilterHost, 0, 1, 1);
            Place(SortLabel, 0, 2, 1);
            Place(SortHost, 0, 3, 1);
            Place(ReverseHost, 0, 4, 1);
            SortLabel.Margin = new Thickness(4, 0, 0, 0);
            FiltersGrid.RowSpacing = 0;
        }
        else
        {
            Place(ClassFilterHost, 0, 1, 4);
            Place(SortLabel, 1, 0, 1);
            Place(SortHost, 1, 1, 3);
            Place(ReverseHost, 1, 4, 1);
            SortLabel.Margin = new Thickness(0);
            FiltersGrid.RowSpacing = 8;
        }
    }

    private const string AllClasses = "All classes";
    private const string Unclassified = "Unclassified";
    private bool buildingClassFilter;
    private bool suppressRivalCheck; // set while code (not the checkbox's own user gesture) is ticking/unticking one, so the CheckedChanged it raises doesn't loop back and confirm itself

    private void RebuildClassFilter()
    {
        // Uses the same pool rule as RefreshStandings (ticked race boats, or every boat when none
        // is ticked), so the picker offers only classes that can appear.
        var raceBoats = competitors.Where(c => c.InThisRace).ToList();
        var source = raceBoats.Count > 0 ? raceBoats : competitors;
        // Classes are trimmed and blanks dropped. Duplicates that differ only in case are merged,
        // keeping the first spelling met, and the rest are sorted ignoring case.
        var classes = source
            .Select(c => (c.Class ?? "").Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var items = new List<string> { AllClasses };
        items.AddRange(classes);
        // The Unclassified entry goes last, and only when some boat in the pool has a blank or
        // missing class.
        if (source.Any(c => string.IsNullOrWhiteSpace(c.Class)))
            items.Add(Unclassified);

        // Stops OnClassFilterChanged from treating the ItemsSource and SelectedIndex changes below
        // as a user choice.
        buildingClassFilter = true;
        ClassFilterPicker.ItemsSource = items;
        // Keeps the previous choice if it still exists. An empty classFilter matches nothing,
        // since every item is non-empty, so index 0 (All classes) is selected. A class that has
        // vanished from the pool also falls back to index 0 and clears the filter.
        var index = items.FindIndex(s => string.Equals(s, classFilter, StringComparison.OrdinalIgnoreCase));
        ClassFilterPicker.SelectedIndex = index >= 0 ? index : 0;
        if (index < 0)
            classFilter = "";
        buildingClassFilter = false;
    }

    private void OnClassFilterChanged(object? sender, EventArgs e)
    {
        if (buildingClassFilter)
            return;
        // All classes is stored as the empty string so RefreshStandings skips the class test;
        // Unclassified is kept as text and treated there as a sentinel.
        classFilter = ClassFilterPicker.SelectedItem as string ?? "";
        if (classFilter == AllClasses)
            classFilter = "";
        RefreshStandings();
    }

    /// <summary>
    /// Compares the trimmed class ignoring case, so a boat whose class is " j70 " matches a filter
    /// of "J70".
    /// </summary>
    private bool MatchesClassFilter(Competitor c) => string.Equals((c.Class ?? "").Trim(), classFilter, StringComparison.OrdinalIgnoreCase);

    private bool MatchesSearch(Competitor c) => Matches(c.Name, c.SailNumber);

    private void OnSortChanged(object? sender, EventArgs e)
    {
        // A cleared picker gives mode 0, which falls to ApplySort's default case and keeps
        // HandicapCalc's order.
        sortMode = SortPicker.SelectedIndex < 0 ? 0 : SortPicker.SelectedIndex + 1;
        RefreshStandings();
    }

    private void OnReverseChanged(object? sender, CheckedChangedEventArgs e)
    {
        sortDescending = e.Value;
        RefreshStandings();
    }

    private List<HandicapCalc.Standing> ApplySort(List<HandicapCalc.Standing> standings)
    {
        // Rating sorts ascending, then Reverse (on by default) flips it so the highest rating is
        // drawn first. Reversing applies after any mode, including the unsorted default.
        List<HandicapCalc.Standing> sorted = sortMode switch
        {
            1 => standings.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            2 => standings.OrderBy(s => s.Rating).ToList(),
            _ => standings.ToList(),
        };
        if (sortDescending)
            sorted.Reverse();
        return sorted;
    }

    private void RefreshSogLabel()
    {
        if (RaceSpeed.Knots is { } sog)
        {
            // With no fetch time recorded, the age counts as zero and no age suffix is shown.
            var age = RaceSpeed.At is { } fetched ? DateTime.UtcNow - fetched : TimeSpan.Zero;
            // A reading older than two minutes gets its whole minutes appended, so one fetched 5
            // minutes 40 seconds ago shows "(5m old)".
            SogLabel.Text = age > TimeSpan.FromMinutes(2) ? $"{RaceSpeed.Describe()} ({(int)age.TotalMinutes}m old)" : RaceSpeed.Describe();
        }
        else
        {
            SogLabel.Text = LocationService.PermissionDenied ? "SOG — no location" : "SOG —";
        }

        RefreshSpeedEditorRow();
    }

    private void RefreshSpeedEditorRow()
    {
        // Guarded so that setting IsToggled from the stored setting doesn't run
        // OnUseFinishSpeedToggled and write the same value back.
        suppressFinishSpeedSwitch = true;
        UseFinishSpeedSwitch.IsToggled = AppSettings.UseFinishSpeed;
        suppressFinishSpeedSwitch = false;

        var knots = AppSettings.FinishSpeedKnots;
        // Don't clobber what the race officer is mid-typing just because a tick refreshed the page behind them.
        if (!FinishSpeedEntry.IsFocused)
            FinishSpeedEntry.Text = knots > 0 ? knots.ToString("0.#") : "";

        // Three captions: the finish speed is in use; it is switched on but RaceSpeed isn't using
        // it yet; or it is switched off.
        FinishSpeedCaption.Text = RaceSpeed.UsingFinishSpeed
            ? $"Gaps are distances at {knots:0.#} kt, not at what the boat is doing now."
            : AppSettings.UseFinishSpeed
                ? "No speed set yet — until then gaps are distances at the boat's own speed. Type one in the box."
                : "Gaps are distances at the boat's own speed right now. Switch on to use this average speed to the finish instead.";
    }

    /// <summary>Suppresses the Toggled handler while we're setting the switch from code — same pattern as suppressRivalCheck.</summary>
    private bool suppressFinishSpeedSwitch;

    private void OnUseFinishSpeedToggled(object? sender, ToggledEventArgs e)
    {
        if (suppressFinishSpeedSwitch)
            return;
        AppSettings.UseFinishSpeed = e.Value;
        ApplyFinishSpeedChange();
    }

    private void OnFinishSpeedEntered(object? sender, EventArgs e)
    {
        try
        {
            var raw = (FinishSpeedEntry.Text ?? "").Trim();
            // Stays 0 for an empty box, so clearing the entry stores 0, which the box then shows
            // as empty.
            double parsed = 0;
            // Tries the current culture first, then retries under the invariant culture with
            // commas turned into points, so "7,5" reads as 7.5 even where the comma isn't the
            // decimal sign.
            if (raw.Length > 0
                && !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)
                && !double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                // Unparseable — put the stored value back rather than save what we couldn't read.
                var knots = AppSettings.FinishSpeedKnots;
                FinishSpeedEntry.Text = knots > 0 ? knots.ToString("0.#") : "";
                return;
            }

            // Clamp to 0–30 kt, one decimal.
            var clamped = Math.Round(Math.Clamp(parsed, 0, 30), 1);
            // Examples: "12.34" becomes 12.3 and "45" becomes 30. An unchanged value only redraws
            // the row, restoring the tidy text, without saving or pushing to the watch.
            if (clamped == AppSettings.FinishSpeedKnots)
            {
                RefreshSpeedEditorRow();
                return;
            }

            AppSettings.FinishSpeedKnots = clamped;
            // Unfocused before the redraw because RefreshSpeedEditorRow leaves a focused box
            // alone; this lets the saved, rounded value replace what was typed.
            FinishSpeedEntry.Unfocus();
            ApplyFinishSpeedChange();
        }
        catch (Exception ex)
        {
            // Failures here are only logged; the entry keeps whatever it showed.
            CrashLog.Record("Finish speed entry", ex);
        }
    }

    /// <summary>Every gap on this page and on the watch feeds off the speed, so both must redraw the moment it changes.</summary>
    private void ApplyFinishSpeedChange()
    {
        RefreshStandings();
        // Not awaited, so the page redraw doesn't wait on the watch push.
        WatchSyncBridge.PushFromDiskAsync();
    }

    /// <summary>
    /// Redraws the ladder: the boats in this race (every boat when none is ticked), narrowed by
    /// the class filter and the search, on corrected time at the boat clock's now. The # column is
    /// the corrected-time position; the sort only changes the order the rows are drawn in.
    /// </summary>
    private void RefreshStandings()
    {
        // The Reverse box's IsChecked in the XAML raises this while the page is still loading,
        // before the labels and grid below exist.
        if (OurBoatLabel == null)
            return;
        // Config and the boat clock are read fresh on every redraw, so a changed race start,
        // distance or class start shows at the next tick.
        var cfg = WatchSystemConfig.LoadFromPreferences();
        var now = BoatClock.Now(cfg);
        var raceBoats = competitors.Where(c => c.InThisRace).ToList();
        var pool = raceBoats.Count > 0 ? raceBoats : competitors;
        // "Unclassified" stands for the boats with no class.
        var shown = pool.Where(c => (classFilter.Length == 0
                                     || (classFilter == Unclassified ? string.IsNullOrWhiteSpace(c.Class) : MatchesClassFilter(c)))
                                    && MatchesSearch(c))
                        .ToList();

        var standings = HandicapCalc.Compute(shown, cfg.EffectiveRaceStart, now, cfg.RaceDistanceNm,
            AppSettings.BoatName, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating, cfg.StartForClass);
        // Ranks follow the order HandicapCalc returns. They are set before ApplySort so the #
        // column keeps that position whatever the display order.
        for (int i = 0; i < standings.Count; i++)
            standings[i].Rank = i + 1;
        var weAreIn = standings.Any(s => s.IsSelf);

        // One message is chosen, checked in this order; BuildStandingsTable decides whether it is
        // visible.
        NoStandingsLabel.Text = pool.Count == 0
            ? "No boats in this race — tap Race Entry above to tick some in."
            : now < cfg.EffectiveRaceStart
                ? "Standings appear once the race has started."
                : "No boats match.";
        BuildStandingsTable(ApplySort(standings), weAreIn);

        var us = standings.FirstOrDefault(s => s.IsSelf);
        // Once a name and rating are set, the text is empty (and the label hidden) until our boat
        // is on the ladder and started. The count covers only started boats: fifth of seven
        // started gives "is 5 of 7 on corrected time."
        OurBoatLabel.Text = AppSettings.OurBoatRating <= 0 || string.IsNullOrWhiteSpace(AppSettings.BoatName)
            ? "Our boat isn't on the ladder — set its name and rating in Boat details to see the gaps against us."
            : us is { HasStarted: true }
                ? $"{us.Name} (us) is {us.Rank} of {standings.Count(s => s.HasStarted)} on corrected time."
                : "";
        OurBoatLabel.IsVisible = OurBoatLabel.Text.Length > 0;
        RefreshSogLabel();
    }

    private void BuildStandingsTable(List<HandicapCalc.Standing> standings, bool weAreIn)
    {
        // The grid is rebuilt from nothing on each redraw, which also discards the previous rows'
        // tap recognizers and checkboxes.
        StandingsGrid.Children.Clear();
        StandingsGrid.RowDefinitions.Clear();
        StandingsGrid.ColumnDefinitions.Clear();

        NoStandingsLabel.IsVisible = standings.Count == 0;
        if (standings.Count == 0)
            return;

        // Six columns: rank, boat name taking the spare width, rating, corrected time, gap and the
        // home-rival star.
        StandingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 28 });
        StandingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        StandingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 72 });
        StandingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 74 });
        StandingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 72 });
        StandingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 34 });

        var speedNote = RaceSpeed.Knots is { } kt ? $"at {kt:0.#} kt" : "";
        // The header row grows from 28 to 38 when there is a speed to show under the gap heading.
        StandingsGrid.RowDefinitions.Add(new RowDefinition { Height = speedNote.Length > 0 ? 38 : 28 });
        AddCell("#", 0, 0, header: true);
        AddCell("Boat", 0, 1, header: true, alignStart: true);
        AddCell("Rating", 0, 2, header: true);
        AddCell("Corrected", 0, 3, header: true);
        AddCell(weAreIn ? "vs Us" : "Owed", 0, 4, header: true, subText: speedNote);
        AddCell("★", 0, 5, header: true);

        var sogKnots = RaceSpeed.Knots;
        // Worked out once per draw and shared by every row's tap, so each Scope gets the same
        // fleet list.
        var fleet = HorizonSight.RivalsByRating(standings, weAreIn, sogKnots);

        for (int i = 0; i < standings.Count; i++)
        {
            var gridRow = i + 1;
            StandingsGrid.RowDefinitions.Add(new RowDefinition { Height = 40 });
            var s = standings[i];

            // AddCell appends to rowCells, so clearing here leaves just this row's text cells for
            // AddRowTap. A rival checkbox cell goes into the grid directly and so never opens the
            // Scope.
            rowCells.Clear();
            AddCell(s.Rank.ToString(), gridRow, 0, semibold: true, isSelf: s.IsSelf);
            // Only other boats' names are drawn as links, matching the fact that our own row gets
            // no tap.
            AddCell(s.Name + (s.IsSelf ? " (us)" : ""), gridRow, 1, semibold: true, alignStart: true, isSelf: s.IsSelf, isLink: !s.IsSelf);
            AddCell(s.Type == HandicapType.IRC ? $"IRC {s.Rating:0.000}" : $"{s.Rating:0.#}", gridRow, 2, isSelf: s.IsSelf);
            // Before a boat starts, its start time shows where the corrected time would be.
            AddCell(s.HasStarted ? HandicapCalc.FormatTimeSpan(s.Corrected) : TimeFormat.Short(s.Start), gridRow, 3, semibold: true, isSelf: s.IsSelf);
            AddCell(FormatLastColumn(s, weAreIn), gridRow, 4, isSelf: s.IsSelf, subText: DistanceSubText(s, weAreIn, sogKnots));

            AddRivalCell(s, gridRow);
            if (!s.IsSelf)
            {
                // Uses the same gap the row shows: against us when we are on the ladder, otherwise
                // against the leader.
                var delta = weAreIn ? s.DeltaVsUs : s.OwedToLeader;
                AddRowTap(s, delta, sogKnots, versusUs: weAreIn, fleet);
            }
        }
    }

    /// <summary>Drop or climb, in miles, under the delta time — spelled out rather than hidden behind a tap.</summary>
    private static string DistanceSubText(HandicapCalc.Standing s, bool weAreIn, double? sogKnots)
    {
        // No distance for boats yet to start, for our own row or for a zero gap, the cases where
        // FormatLastColumn shows a dash or "0".
        if (!s.HasStarted || s.IsSelf)
            return "";
        var delta = weAreIn ? s.DeltaVsUs : s.OwedToLeader;
        if (delta == TimeSpan.Zero)
            return "";
        // Empty when HorizonSight gives no distance for this gap and speed.
        return HorizonSight.DistanceNm(delta, RivalSog(s, sogKnots, delta)) is { } nm
            ? HorizonSight.FormatDistanceNm(nm)
            : "";
    }

    /// <summary>
    /// Hands HorizonSight our speed, both boats' rating types and ratings, and the gap, from which
    /// RivalSogKnots gives the rival's speed.
    /// </summary>
    private static double? RivalSog(HandicapCalc.Standing s, double? sogKnots, TimeSpan delta)
        => HorizonSight.RivalSogKnots(sogKnots, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating, s.Type, s.Rating, delta);

    /// <summary>
    /// Tapping anywhere on the row opens the Scope for that boat, with its gap and the fleet around it.
    /// </summary>
    private void AddRowTap(HandicapCalc.Standing s, TimeSpan delta, double? sogKnots, bool versusUs, List<(HandicapCalc.Standing Rival, TimeSpan Delta, double? RivalSogKnots)> fleet)
    {
        // Matched by reference, so it finds this exact Standing object, or -1 if RivalsByRating
        // left it out.
        var fleetIndex = fleet.FindIndex(r => ReferenceEquals(r.Rival, s));
        foreach (var cell in rowCells)
        {
            // Each cell gets its own recognizer; all of them capture the same boat, gap, fleet and
            // index.
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                try
                {
                    await Navigation.PushAsync(new BoatSightPage(s, delta, sogKnots, versusUs, fleet, fleetIndex));
                }
                catch (Exception ex)
                {
                    // A failure here is shown to the user but not recorded in CrashLog.
                    await Dialogs.ShowAlert(this, "Scope unavailable", $"Couldn't open the Scope for {s.Name}.\n\n{ex.GetType().Name}: {ex.Message}", "OK");
                }
            };
            cell.GestureRecognizers.Add(tap);
        }
    }

    private static string FormatLastColumn(HandicapCalc.Standing s, bool weAreIn)
    {
        if (!s.HasStarted)
            return "—";
        // Without us on the ladder, the column is time owed to the leader, and the leader itself
        // (zero owed) shows a dash.
        if (!weAreIn)
            return s.OwedToLeader == TimeSpan.Zero ? "—" : "+" + HandicapCalc.FormatTimeSpan(s.OwedToLeader);
        if (s.IsSelf)
            return "—";
        if (s.DeltaVsUs == TimeSpan.Zero)
            return "0";
        // A negative gap is negated before formatting and prefixed with a true minus sign, so a
        // delta of minus 90 seconds is formatted as 90 seconds behind "−".
        return s.DeltaVsUs > TimeSpan.Zero
            ? "+" + HandicapCalc.FormatTimeSpan(s.DeltaVsUs)
            : "−" + HandicapCalc.FormatTimeSpan(-s.DeltaVsUs);
    }

    private bool Matches(string name, string sailNumber)
    {
        // An empty search matches every boat. Otherwise a case-insensitive substring of either the
        // name or the sail number is enough, and null fields count as empty.
        if (string.IsNullOrEmpty(searchText))
            return true;
        return (name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || (sailNumber ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private void AddCell(string text, int row, int col, bool header = false, bool semibold = false, bool alignStart = false, bool isSelf = false, string subText = "", bool isLink = false)
    {
        // Header cells and our own row share the alternate surface colour; all other body cells
        // use the plain surface.
        var bg = header
            ? (Color)Application.Current!.Resources["BrandSurfaceAlt"]
            : isSelf
                ? (Color)Application.Current!.Resources["BrandSurfaceAlt"]
                : (Color)Application.Current!.Resources["BrandSurface"];
        // Link colour is checked before our amber, and the two never meet, since only non-self
        // names are passed as links.
        var fg = isLink
            ? (Color)Application.Current!.Resources["BrandTeal"]
            : isSelf
                ? (Color)Application.Current!.Resources["BrandAmber"]
                : (Color)Application.Current!.Resources["BrandOffWhite"];

        var label = new Label
        {
            Text = text,
            FontFamily = header || semibold ? "OpenSansSemibold" : "OpenSansRegular",
            FontSize = header ? 11 : 12,
            TextColor = fg,
            TextDecorations = isLink ? TextDecorations.Underline : TextDecorations.None,
            HorizontalOptions = alignStart ? LayoutOptions.Start : LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Margin = alignStart ? new Thickness(8, 0, 0, 0) : new Thickness(0),
            LineBreakMode = LineBreakMode.TailTruncation,
        };

        View content = label;
        // With sub-text, the main label sits at the bottom and the smaller teal line sits under
        // it, the pair centred in the cell.
        if (subText.Length > 0)
        {
            label.VerticalOptions = LayoutOptions.End;
            var stack = new VerticalStackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    label,
                    new Label
                    {
                        Text = subText,
                        FontFamily = "OpenSansRegular",
                        FontSize = 10,
                        TextColor = (Color)Application.Current!.Resources["BrandTeal"],
                        HorizontalOptions = LayoutOptions.Center,
                        LineBreakMode = LineBreakMode.TailTruncation,
                    },
                },
            };
            content = stack;
        }

        var cell = new Border
        {
            Stroke = (Brush)(Color)Application.Current!.Resources["BrandStroke"],
            BackgroundColor = bg,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle(),
            Padding = new Thickness(0),
            Content = content,
        };
        StandingsGrid.Add(cell, col, row);
        // Collected so AddRowTap can wire the current row's cells; header cells land here too but
        // are cleared before the first body row.
        rowCells.Add(cell);
    }

    private void AddRivalCell(HandicapCalc.Standing s, int gridRow)
    {
        // Our own row gets an empty styled cell instead of a checkbox.
        if (s.IsSelf)
        {
            AddCell("", gridRow, 5, isSelf: true);
            return;
        }

        // Looked up by Id in the loaded list; a boat that isn't found shows unticked.
        var ticked = competitors.FirstOrDefault(c => c.Id == s.Id)?.IsMain ?? false;
        var box = new CheckBox
        {
            IsChecked = ticked,
            Scale = 0.8,
            WidthRequest = 32,
            HeightRequest = 32,
            MinimumWidthRequest = 0,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        // Copied to a local so the handler closure captures the Id value.
        var competitorId = s.Id;
        SemanticProperties.SetDescription(box, "Home rival: " + s.Name);
        // The box is passed along so the handler can untick it when the cap is hit.
        box.CheckedChanged += async (_, e) => await OnRivalCheckedChanged(competitorId, e.Value, box);

        var cell = new Border
        {
            Stroke = (Brush)(Color)Application.Current!.Resources["BrandStroke"],
            BackgroundColor = (Color)Application.Current!.Resources["BrandSurface"],
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle(),
            Padding = new Thickness(0),
            Content = box,
        };
        StandingsGrid.Add(cell, 5, gridRow);
    }

    private async Task OnRivalCheckedChanged(Guid competitorId, bool value, CheckBox box)
    {
        // Ignores changes made by this code, and returns early when the competitor is gone or its
        // flag already equals the new value.
        if (suppressRivalCheck)
            return;
        var c = competitors.FirstOrDefault(x => x.Id == competitorId);
        if (c == null || c.IsMain == value)
            return;
        // Ticking is refused when three other boats are already home rivals, so a fourth tick is
        // reverted; unticking is never blocked.
        if (value && competitors.Count(x => x.IsMain && x.Id != competitorId) >= 3)
        {
            suppressRivalCheck = true;
            // Set under suppression so the CheckedChanged this raises returns at once; finally
            // clears the flag even if setting it throws.
            try { box.IsChecked = false; }
            finally { suppressRivalCheck = false; }
            await Dialogs.ShowAlert(this, "Cap reached", $"Pick up to {3} Home rivals. Untick one first.", "OK");
            return;
        }
        c.IsMain = value;
        // The whole competitor list is written back, not just this boat.
        FileManager.SaveCompetitors(competitors);
    }
}
