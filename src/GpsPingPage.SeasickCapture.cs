using SyneVan.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SyneVan;

public partial class GpsPingPage : ContentPage
{
    private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => OnPropertyChanged(nameof(HasRecords));

    public GpsPingPage()
    {
        InitializeComponent();
        BindingContext = this;
        // A manual row tap opens the nav page (we set NewCueType); only the
        // start-up auto-open gets @cue. RECORDING vs NOT RECORDING follows the
        // cue the page was actually entered with, not live state.
        string activeType = SeasickLogUiState.NewCueType == "Mark Rounding" ? "round" : "still-race";
        // Recording is decided once, at construction, from the cue type. Later state changes do
        // not update the title.
        Recording = activeType == "still-race";
        titleLabel.Text = Recording ? "RECORDING" : "NOT RECORDING";
        _cueType = activeType;
        // Legs persisted from before the race_leg table was added migrate once.
        if (!Preferences.Get("SeasickLog.LegsMigrated_v1", false))
        {
            SeasickLogStore.Instance.MigrateLegsFromPreferences();
            // The flag is set only after the migration call returns, so a throw inside it leads to
            // another attempt at the next construction.
            Preferences.Set("SeasickLog.LegsMigrated_v1", true);
        }
        // These handlers are attached in the constructor and are never detached by this page.
        SeasickLogDb.Instance.RecordsChanged += OnCollectionChanged;
        Legs.CollectionChanged += OnCollectionChanged;
        SeasickLogUiState.Results.CollectionChanged += OnCollectionChanged;
    }

    [DependencyProperty] 
    public partial string InkLabel { get; set; }

    [DependencyProperty] 
    public partial string InkHint { get; set; }

    // Snapshot of GPS_History as a list (backed by the SQLite store so captured
    // history survives app restarts and updates; deletes and the 10k-row cap are
    // centralised in the store). Mutate via Remove(); page UI rebinds automatically.
    [DependencyProperty(CollectionTargetType = typeof(GPS_History))]
    public partial ObservableCollection<GPS_History> Rounds { get; set; }

    // Legs available to this race's handicap scheme (the three built-ins are
    // seeded once by the store, custom legs also come from the library).
    public string[] LegOptions => RaceEntry.CatalogueLegs();

    public bool HasLegs => Legs.Any();
    public bool HasNoLegs => !Legs.Any();

    public bool CanCompare => Legs.Count >= 2;

    /// <summary>Position of a stored elapsed seconds value among the visible
    /// rows, or 0 when no row carries it (manual laps, adjusted values).</summary>
    private int RowIndexForElapsed(double elapsed)
    {
        // Zero and negative elapsed values never match a row, so they return 0 without scanning.
        if (elapsed <= 0) return 0;
        // Searches the list the user is looking at: the full history in raw mode, otherwise the
        // filtered rows. The same elapsed value can therefore give a different position in each
        // mode.
        List<GPS_History> rows = RawTime ? Rounds.ToList() : FilteredGpsHistory();
        int i = rows.FindIndex(item =>
            Math.Abs(SeasickLogUiState.UnitsToElapsedSeconds(item.Time) - elapsed) < 0.05);
        // Returns a 1-based position so that 0 can mean "no matching row". For example, a match at
        // list index 2 returns 3. The match tolerance is 0.05 s, which absorbs the rounding from
        // converting units to elapsed seconds.
        return i < 0 ? 0 : i + 1;
    }

    /// <summary>"Leg 1: A→B (0.61nm)" — the display label names the pair and the
    /// leg distance so results can't be misattributed to the wrong course leg.</summary>
    private string LegLabel(SeasickLogStore.LegRecord leg)
    {
        string name = (leg.LegName ?? string.Empty).Trim();
        // A blank name and the "Custom leg" name both drop the "Name: " prefix, so the label
        // starts directly with From→To.
        string prefix = string.IsNullOrEmpty(name) || name == "Custom leg" ? "" : name + ": ";
        // RefreshDistance runs on every label build, so the distance shown is the value at the
        // moment the label is built.
        double nm = leg.RefreshDistance();
        return $"{prefix}{leg.From}→{leg.To} ({nm:0.00}nm)";
    }

    public bool RawTime
    {
        get;
        set
        {
            // Setting the same value again is ignored, so Rounds is not rebuilt and rebound for no
            // change.
            if (value == field)
            {
                return;
            }
            field = value;
            // Raw mode binds the shared history collection itself, while filtered mode binds a new
            // list. Removing rows from Rounds therefore only reaches the shared history in raw
            // mode.
            Rounds = field ? SeasickLogUiState.GpsHistory : new ObservableCollection<GPS_History>(FilteredGpsHistory());
        }
    } = true;

    partial void PostProcessProperties()
    {
        // The model is created only when none exists yet, so reopening this page keeps the model
        // the chart already holds.
        SeasickLogUiState.GpsHistory.Model ??= new SfChart.GpsHistoryRecordModel(SeasickLogUiState.GpsHistory);

        (InkLabel, InkHint) = GetContentForMarkCount();
    }


    /// <summary>FormatHms with its two trailing centiseconds trimmed off, so the
    /// quick backdated fields show HH:MM:SS.</summary>
    private static string FormatClock(DateTime d) =>
        d == default ? string.Empty : FormatHms(d).Substring(0, 8);

    private async Task<string?> AskTime(string title)
    {
        // Two plain centred text fields — no native time picker anywhere on
        // the app, and both fields keep last-used values (or today's date /
        // the phone's now) so a backdating burst is just "type time, save".
        string defHour = backDateHour ?? FormatClock(DateTime.Now);

        var entry = new Entry { Placeholder = "HH:MM:SS", Text = defHour, TextAlignment = TextAlignment.Center };

        var page = new ContentPage
        {
            Title = title,
            Content = new VerticalStackLayout
            {
                Padding = 24,
                Spacing = 12,
                Children = { StandardControls.Caption("Time (24h)"), entry }
            }
        };
        var nav = new NavigationPage(page);
        TaskCompletionSource<string?> tcs = new();
        // TrySetResult lets whichever toolbar item is tapped first settle the result. Later taps
        // cannot change what AskTime returns.
        page.ToolbarItems.Add(new ToolbarItem("Save", null, () => { tcs.TrySetResult(entry.Text); Navigation.PopModalAsync(); }) { Priority = 0 });
        page.ToolbarItems.Add(new ToolbarItem("Cancel", null, () => { tcs.TrySetResult(null); Navigation.PopModalAsync(); }) { Priority = 1 });
        await Navigation.PushModalAsync(nav);
        // The awaiting task finishes only through Save (entry text) or Cancel (null). Closing the
        // modal any other way leaves this await pending.
        return await tcs.Task;
    }

    private async Task<bool> Challenge()
    {
        string? challenge = await DisplayPromptAsync("Please confirm", "Type the current election slogan to proceed:");
        // The comparison ignores case under the current culture. A null or dismissed prompt only
        // passes if SLOGANS contains null.
        return Constants.SLOGANS.Any(slogan => string.Equals(slogan, challenge, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Rules for the Clear selector: backdated rows live in
    /// RandomCounter (clear = the whole backdated batch, presses excluded),
    /// live rows live in GPS_History, and the mode is filtered out of both.</summary>
    private List<GPS_History> FilteredGpsHistory()
    {
        // DateTime.Parse throws when backDateHour or backDateDay is null or cannot be parsed.
        bool backdated = DateTime.Parse(backDateHour).ToString("HH:mm") != DateTime.Now.ToString("HH:mm")
            || DateTime.Parse(backDateDay).Date != DateTime.Now.Date;
        bool manual = SeasickLogUiState.Mode == EventType.Manual;
        bool gpsHist = _cueType == "still-race";
        // A row is kept only when its Derived flag equals the backdated state and both conditions
        // on MarkType, manual mode and cue type.
        return SeasickLogUiState.GpsHistory.Where(h =>
            backdated == h.Derived
            && h.Derived == (bool)(h.MarkType == "Manual press" || manual)
            && h.Derived == (bool)(h.MarkType != "Manual press" || gpsHist))
            .ToList();
    }

    private async void OnRefreshActionListview(object? sender, EventArgs e)
    {
        if (listviewControl is null)
        {
            return;
        }

        // The source is cleared first so that assigning the list below forces a full rebind, even
        // if it is the same collection instance.
        listviewControl.ItemsSource = null;

        await Device.InvokeOnMainThreadAsync(() =>
        {
            Rounds = RawTime ? SeasickLogUiState.GpsHistory : new ObservableCollection<GPS_History>(FilteredGpsHistory());
            listviewControl.ItemsSource = Rounds;
        });
    }

    private void OnClearListClicked(object? sender, EventArgs e)
    {
        // Clear = Clear Selected: drops the highlighted boats, or the time
        // rows when that selector is on times.
        if (GetBoatSelectedIndices().Count > 0)
        {
            // Boat selection takes priority. When any boat is ticked, the selected time rows are
            // left untouched.
            OnRemoveSelectedBoats(sender, e);
            return;
        }

        var selected = listviewControl?.SelectedItems?.Cast<GPS_History>().ToList() ?? new List<GPS_History>();
        foreach (var h in selected)
        {
            Rounds.Remove(h);
        }
    }

    private void OnEditClicked(object? sender, EventArgs e)
    {
        // Pure UI gesture: show/hide the select/delete UI. Leaves the selector,
        // boats and times untouched. HasNewData is not cleared here.
        IsEditMode = !IsEditMode;
    }

    /// <summary>Unified Delete (core migration). The removal scope is the page's
    /// capture mode, not just which rows were tapped:
    ///
    /// • Recording page (GPS rounds): the tapped times, or — when nothing is
    ///   tapped — the whole times list (clearing marks is the point of opening
    ///   this page).
    /// • Manual note page: the time rows behave as above, but EVERY boat row is
    ///   deleted too — a manual mark arrives with all checked, so wiping one
    ///   wipes the unselected boats, and wiping every press wipes all the boat
    ///   rows; no need to check each row first.
    ///
    /// Mode (GPS vs manual) is never switched here.</summary>
    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        var taggedIdx = GetTimeSelectedIndices();
        // On a mark-rounding page, times are always deleted, either the tagged rows or the whole
        // list. On other pages, times are deleted only when some are tagged.
        bool times = _cueType == "round" || taggedIdx.Count > 0;
        bool boats = _cueType != "round";
        if (!times && !boats)
        {
            return;
        }

        if (times)
        {
            var removing = taggedIdx.Count > 0
                ? taggedIdx.Select(ti => SeasickLogUiState.GpsHistory[ti]).ToList()
                : Rounds.ToList();

            foreach (var h in removing)
            {
                Rounds.Remove(h);
                SeasickLogUiState.GpsHistory.Remove(h);
            }
        }

        if (boats)
        {
            var rows = listviewControl?.ItemsSource as List<BoatSelectionItem>;
            if (rows is not null)
            {
                var doomed = rows.Any(it => it.Selected)
                    ? rows.Where(it => it.Selected).ToList()
                    : rows.ToList();

                // Boats are removed only after the challenge prompt succeeds. A failed challenge
                // leaves every boat row and counter unchanged.
                if (doomed.Count > 0 && await Challenge())
                {
                    foreach (var it in doomed)
                    {
                        bool backdated = it.Record.Competitor == "backdated";
                        if (backdated)
                        {
                            SeasickLogUiState.AnomalousBoats.Remove(it.Record.Cno);
                        }
                        else
                        {
                            // Cno is 1-based, which is why index Cno - 1 is used. For a
                            // non-backdated row, the count moves back into Counters as well as out
                            // of CompetitorCounts.
                            SeasickLogService.Counters[it.Record.Cno - 1] += (int)it.Record.Number;
                        }

                        SeasickLogService.CompetitorCounts[it.Record.Cno - 1] -= (int)it.Record.Number;
                        // This removes from a copy built by ToList, so changing rows does not
                        // break the loop.
                        rows.Remove(it);
                    }
                }
            }
        }

        // The boat items are rebuilt from RaceCompetitors whether or not anything was deleted.
        BoatSelectionItem.ApplyItems(RaceEntry.RaceCompetitors, listviewControl);
        listviewControl?.RefreshItems();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        UpdateBackDateButtons();
        timeSelectControl.ItemsSource = SeasickLogUiState.GpsHistory;
        // This rebinds in the current raw or filtered mode, because the history may have changed
        // while the page was hidden.
        Rounds = RawTime ? SeasickLogUiState.GpsHistory : new ObservableCollection<GPS_History>(FilteredGpsHistory());
        SeasickLogUiState.HasNewData = false;
        RaceEntry.ApplyAllCompetitors();
        BoatSelectionItem.ApplyItems(RaceEntry.RaceCompetitors, listviewControl);
        BackDateDay = DateTime.Now.Date;
        // The backdate fields reset to the phone's current day and hour on every appearance, which
        // replaces any values typed before.
        BackDateHour = DateTime.Now.ToString("HH:mm");
    }

    protected override void OnDisappearing()
    {
        // Moved here from OnAppearing for three reasons: (1) this page is a
        // singleton, so re-running it's one-time setup on every re-open would
        // stack duplicates; (2) OnAppearing fires before OnDisappearing of the
        // chart page being pushed over this one (see SfChart.OnDisappearing),
        // so leaving gpsHm.Model wired on appear would hand it the live series
        // while the old model still owned it; (3) InitModel(null) re-attaches
        // the chart's properties to the history when this page closes.
        SeasickLogUiState.GpsHistory.Model?.InitModel(null);

        BoatSelectionHelpers.Persist(listviewControl);
    }

    /// <summary>Indices of the boat rows currently ticked in the selector. Boat
    /// rows get the time scope switch, each tagged with its index at bind time.</summary>
    private List<int>? GetBoatSelectedIndices()
    {
        int n = (listviewControl?.ItemsSource as List<BoatSelectionItem>)?.Count ?? 0;
        // A boat counts as ticked when its AllCompetitors flag is set at the same index as its
        // row.
        return Enumerable.Range(0, n).Where(i => RaceEntry.AllCompetitors.GetValueByIndex(i)).ToList();
    }

    /// <summary>Indices of the rows tagged in the time selector; empty when the
    /// selector has never been tapped.</summary>
    private List<int> GetTimeSelectedIndices()
    {
        int n = (timeSelectControl?.ItemsSource as IEnumerable<GPS_History>)?.Count() ?? 0;
        return Enumerable.Range(0, n).Where(i => RaceEntry.RaceTimes.GetValueByIndex(i)).ToList();
    }

    private void ShowManualModeSummary()
    {
        if (Recording)
            return;

        var timePressCount = RaceEntry.RaceTimes.Cylinders.Count(a => a.Value);

        // The summary opens only in manual (not recording) mode, and only once more than 20 time
        // presses are tagged.
        if (timePressCount > 20)
            OpenManualModeSummary();
    }

    private void OpenManualModeSummary()
    {
        Navigation.PushModalAsync(new ManualModeCaptureLog(listviewControl.SelectedItem as GPS_History));
    }

    /// <summary>Editor-level Done hook: the SELECT pane's Done button ends any
    /// pan-to-select arming so a stray legacy double-shake or lingering
    /// _panToSelectStart can't leave a gesture half-armed — the next one still
    /// needs a fresh flick.</summary>
    private void OnPaneClosed(View sender, EventArgs e)
    {
        _panToSelectStart = null;
    }

    private void OnPaneTagsClearAll(object? sender, EventArgs e)
    {
        if (IsBoatsPane)
        {
            foreach (var cyl in RaceEntry.RaceCompetitors.Cylinders)
            {
                cyl.Value = false;
            }

            // Clearing the source here means that n below reads 0 for the boats pane.
            listviewControl.ItemsSource = null;
        }
        else
        {
            foreach (var cyl in RaceEntry.RaceTimes.Cylinders)
            {
                cyl.Value = false;
            }

            // Likewise, m below reads 0 for the times pane.
            timeSelectControl.ItemsSource = null;
        }

        int n = (listviewControl.ItemsSource as List<BoatSelectionItem>)?.Count ?? 0;
        int m = (timeSelectControl.ItemsSource as IEnumerable<GPS_History>)?.Count() ?? 0;
        BoatSelectionItem.ApplyItems(RaceEntry.RaceCompetitors, listviewControl,
            Enumerable.Range(0, n).Select(RaceEntry.AllCompetitors.GetValueByIndex));
        // The times selector is rebound to RaceTimes itself, not to the GPS history.
        timeSelectControl.ItemsSource = RaceEntry.RaceTimes;
        RaceEntry.RaceTimes.Bind(System.Linq.Enumerable.Range(0, m).Select(RaceEntry.RaceTimes.GetValueByIndex));
    }

    private void OnToggleOneSelected(object? sender, EventArgs e)
    {
        RaceEntry.ShowOneSelected = !RaceEntry.ShowOneSelected;
        buttonDone.Text = RaceEntry.ShowOneSelected ? STR_DONE_ONE_SELECTED : STR_DONE_NO_SELECTED;

        labelOneSelect.IsVisible = RaceEntry.ShowOneSelected;
        _panAltControl.IsVisible = !RaceEntry.ShowOneSelected;

        buttonCurrentSelect.BackgroundColor = RaceEntry.ShowOneSelected ? Color.FromArgb("#593196") : Color.FromArgb("#512BD4");
    }
}
