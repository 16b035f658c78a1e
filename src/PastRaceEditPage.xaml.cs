/*
 * Edits one archived race entry in place. The constructor copies the entry into the form, wires
 * every input to a DirtyGuard, and sets _ready last. SaveAsync reads the form back into the same
 * object, then writes the whole archive file. For a non-finish it zeroes the results; for a finish
 * it keeps either a race count or an elapsed time, depending on the course type. The header back,
 * hardware back and Shell back button all go through ConfirmLeaveAsync, which is handed SaveAsync
 * so the prompt can save before leaving.
 */
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class PastRaceEditPage : ContentPage
{
    /// <summary>
    /// This is the caller's own object, and SaveAsync mutates it directly. Cancelling leaves it
    /// untouched because no field is written before save validation passes.
    /// </summary>
    private readonly RaceArchiveEntry working;
    /// <summary>
    /// Set only at the end of the constructor, so the course and status handlers skip MarkDirty
    /// while the form is being filled.
    /// </summary>
    private bool _ready;
    private readonly DirtyGuard dirty = new DirtyGuard();

    public PastRaceEditPage(RaceArchiveEntry toEdit)
    {
        InitializeComponent();
        // Confirm before leaving a page with unsaved changes (header / hardware back).
        NavBarView.ConfirmLeave = () => dirty.ConfirmLeaveAsync(this, SaveAsync);
        // The Shell back arrow bypasses OnBackButtonPressed, so it is routed through the same
        // confirmation.
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior
        {
            Command = new Command(async () => await LeaveIfConfirmedAsync())
        });
        CoursePicker.ItemsSource = CourseTypes.All;
        working = toEdit;

        RaceNameEntry.Text = working.Name;
        // A never-set StartedAt shows today at midnight.
        var start = working.StartedAt == default ? DateTime.Today : working.StartedAt;
        StartDatePicker.Date = start.Date;
        StartTimePicker.Time = start.TimeOfDay;
        // Zero or negative shows blank. On save, a blank or unparsable duration falls back to the
        // stored DurationHours, so clearing the field keeps the old value.
        DurationEntry.Text = working.DurationHours > 0 ? working.DurationHours.ToString() : "";
        // "0.##" drops trailing zeros: 12.0 shows "12" and 12.5 shows "12.5".
        DistanceEntry.Text = working.RaceDistanceNm > 0 ? working.RaceDistanceNm.ToString("0.##") : "";
        FromPortEntry.Text = working.FromPort;
        ToPortEntry.Text = working.ToPort;
        CoursePicker.SelectedItem = CourseTypes.Normalise(working.CourseType);
        RefreshCourseHint();
        // Picker items are Not set, then Finished, RET, DNF, DNS, DSQ — the index
        // lines up with RaceResultStatus exactly.
        StatusPicker.SelectedIndex = (int)working.ResultStatus;
        OverallPosEntry.Text  = working.ResultOverallPosition > 0 ? working.ResultOverallPosition.ToString()   : "";
        OverallFleetEntry.Text = working.ResultOverallFleet > 0    ? working.ResultOverallFleet.ToString()      : "";
        ClassPosEntry.Text    = working.ResultClassPosition > 0    ? working.ResultClassPosition.ToString()     : "";
        ClassFleetEntry.Text  = working.ResultClassFleet > 0       ? working.ResultClassFleet.ToString()        : "";
        RacesCountEntry.Text   = working.ResultRaceCount > 0        ? working.ResultRaceCount.ToString()         : "";
        ReviewEditor.Text     = working.RaceReview;
        ResultsLinkEntry.Text = working.ResultsLink;
        NewsLinkEntry.Text    = working.NewsLink;

        // Elapsed pre-fills from what was logged; otherwise derive it from the timestamps.
        var elapsed = working.ElapsedMinutes > 0
            ? TimeSpan.FromMinutes(working.ElapsedMinutes)
            : DerivedElapsed();
        // TotalHours is truncated rather than wrapped at a day, so 1565 minutes shows as 26 hours
        // and 5 minutes.
        ElapsedHoursEntry.Text = ((int)elapsed.TotalHours).ToString();
        ElapsedMinutesEntry.Text = elapsed.Minutes.ToString();

        // Sets the section to match the initial status, since OnStatusChanged may not have run
        // yet.
        UpdatePositionsVisibility();

        // Whole-page dirty tracking — the header back button and the hardware back
        // confirm before losing the edit.
        foreach (var entry in new[] { RaceNameEntry, DurationEntry, DistanceEntry, FromPortEntry, ToPortEntry,
                                      ElapsedHoursEntry, ElapsedMinutesEntry, OverallPosEntry, OverallFleetEntry,
                                      ClassPosEntry, ClassFleetEntry, ResultsLinkEntry, NewsLinkEntry,
                                      RacesCountEntry })
        {
            // Handlers are attached after the fields are filled, so the initial values don't count
            // as edits.
            entry.TextChanged += (_, _) => dirty.MarkDirty();
        }
        ReviewEditor.TextChanged += (_, _) => dirty.MarkDirty();
        StartDatePicker.DateSelected += (_, _) => dirty.MarkDirty();
        // TimePicker has no selection event, so property changes are filtered to Time.
        StartTimePicker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == TimePicker.TimeProperty.PropertyName) dirty.MarkDirty();
        };
        _ready = true;
    }

    private void OnCourseChanged(object sender, EventArgs e)
    {
        if (_ready) dirty.MarkDirty();
        RefreshCourseHint();
    }

    private void RefreshCourseHint()
    {
        var courseType = CoursePicker.SelectedItem?.ToString();
        var isRace = CourseTypes.ShowsVoyage(courseType);
        VoyageLabel.IsVisible = isRace;
        VoyageGrid.IsVisible = isRace;
        // For a regatta the race count supersedes elapsed time.
        var isRegatta = CourseTypes.IsRegatta(courseType);
        // Elapsed and race-count sections are mutually exclusive, matching the branch SaveAsync
        // takes.
        ElapsedSection.IsVisible = !isRegatta;
        RacesSection.IsVisible = isRegatta;
    }

    protected override bool OnBackButtonPressed()
    {
        // With nothing unsaved, navigation proceeds normally. Otherwise it returns true to cancel
        // the default pop and lets the async prompt decide.
        if (!dirty.IsDirty) return base.OnBackButtonPressed();
        _ = LeaveIfConfirmedAsync();
        return true;
    }

    private async Task LeaveIfConfirmedAsync()
    {
        // Pops only when the guard reports leaving is allowed, e.g. after the user discards, or
        // after SaveAsync succeeds.
        if (await dirty.ConfirmLeaveAsync(this, SaveAsync)) await Navigation.PopAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Outside read-only crew mode, a failed admin gate stops here, so the time format and lock
        // are not applied.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;
        StartTimePicker.Format = TimeFormat.PickerFormat;
        ReadOnlyLock.Apply(this);
    }

    /// <summary>Elapsed derived from the race's timestamps — the fallback for races that
    /// were sailed rather than logged in-app.</summary>
    private TimeSpan DerivedElapsed()
    {
        // A default EndedAt, or one earlier than StartedAt, gives a negative span, which is
        // clamped to zero.
        var elapsed = working.EndedAt - working.StartedAt;
        return elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero;
    }

    private void OnStatusChanged(object sender, EventArgs e)
    {
        if (_ready) dirty.MarkDirty();
        UpdatePositionsVisibility();
    }

    private void UpdatePositionsVisibility()
    {
        // SelectedIndex is -1 with no selection, which clamps to 0 (Not set).
        var status = (RaceResultStatus)Math.Max(0, StatusPicker.SelectedIndex);
        PositionsSection.IsVisible = status == RaceResultStatus.Finished;
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (await SaveAsync()) await Navigation.PopAsync();
    }

    private async Task<bool> SaveAsync()
    {
        // Trimmed before capitalising; a blank name returns before any field of working is
        // written.
        var name = AutoCapitalize.CapitalizeWords(RaceNameEntry.Text?.Trim() ?? "");
        if (string.IsNullOrWhiteSpace(name))
        {
            await Dialogs.ShowAlert(this, "Missing name", "Give the race a name first.", "OK");
            return false;
        }

        var time = PickerValues.TimeOrZero(StartTimePicker);
        var start = PickerValues.DateOrToday(StartDatePicker).Date + time;
        var duration = ParseInt(DurationEntry.Text, working.DurationHours);

        working.Name = name;
        working.StartedAt = start;
        working.DurationHours = duration;
        // EndedAt changes only with a positive duration: start 10:00 with 6 hours gives 16:00.
        if (duration > 0) working.EndedAt = start.AddHours(duration);
        // Course + voyage — distance, from and to.
        working.RaceDistanceNm = ParseDouble(DistanceEntry.Text, 0);
        working.FromPort = FromPortEntry.Text?.Trim() ?? "";
        working.ToPort = ToPortEntry.Text?.Trim() ?? "";
        working.CourseType = CoursePicker.SelectedItem?.ToString() ?? "";
        working.ResultStatus = (RaceResultStatus)Math.Max(0, StatusPicker.SelectedIndex);
        if (working.ResultStatus == RaceResultStatus.Finished)
        {
            working.ResultOverallPosition = ParseInt(OverallPosEntry.Text, 0);
            working.ResultOverallFleet = ParseInt(OverallFleetEntry.Text, 0);
            working.ResultClassPosition = ParseInt(ClassPosEntry.Text, 0);
            working.ResultClassFleet = ParseInt(ClassFleetEntry.Text, 0);
            if (CourseTypes.IsRegatta(working.CourseType))
            {
                // A regatta gets a race count instead of elapsed time.
                working.ElapsedMinutes = 0;
                // Negative counts are clamped to 0.
                working.ResultRaceCount = Math.Max(0, ParseInt(RacesCountEntry.Text, 0));
            }
            else
            {
                // Each part is clamped on its own: "26" and "5" give 1565 minutes, and "-3" hours
                // counts as 0.
                working.ElapsedMinutes =
                    Math.Max(0, ParseInt(ElapsedHoursEntry.Text, 0)) * 60 +
                    Math.Max(0, ParseInt(ElapsedMinutesEntry.Text, 0));
                working.ResultRaceCount = 0;
            }
        }
        else
        {
            // A non-finish has no ranking to record.
            working.ResultOverallPosition = 0;
            working.ResultOverallFleet = 0;
            working.ResultClassPosition = 0;
            working.ResultClassFleet = 0;
            working.ElapsedMinutes = 0;
            working.ResultRaceCount = 0;
        }
        working.RaceReview = ReviewEditor.Text?.Trim() ?? "";
        working.ResultsLink = BoatLinks.NormaliseWebsite(ResultsLinkEntry.Text);
        working.NewsLink = BoatLinks.NormaliseWebsite(NewsLinkEntry.Text);

        // Replaces the entry with the same Id, or appends it if it is new, then rewrites the whole
        // archive.
        var all = FileManager.LoadRaceArchive();
        var index = all.FindIndex(r => r.Id == working.Id);
        if (index >= 0) all[index] = working; else all.Add(working);
        FileManager.SaveRaceArchive(all);
        // Cleared only after the write, so a later back press doesn't prompt again.
        dirty.Clear();
        return true;
    }

    /// <summary>
    /// Pops with no dirty check, discarding unsaved edits.
    /// </summary>
    private async void OnCancelClicked(object sender, EventArgs e) => await Navigation.PopAsync();

    /// <summary>
    /// Parses with the current culture.
    /// </summary>
    private static int ParseInt(string? text, int fallback) =>
        int.TryParse(text, out var value) ? value : fallback;

    /// <summary>
    /// Uses the current culture, like the "0.##" formatting in the constructor, so a displayed
    /// distance parses back to the same value.
    /// </summary>
    private static double ParseDouble(string? text, double fallback) =>
        double.TryParse(text, out var value) ? value : fallback;
}
