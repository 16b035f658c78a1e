using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// Add or edit an upcoming race, kept in the saved list of upcoming races.
public partial class UpcomingRaceEditPage : ContentPage
{
    private readonly UpcomingRace working;
    private readonly bool isNew;
    // Set while ApplyBoatCall is seeding the controls, so the toggle doesn't
    // count that seeding as a user edit.
    private bool _seedingBoatCall;
    /// Suppresses dirty marking while the controls are first seeded.
    private bool _ready;
    /// Set while SeedRatingListPicker is reloading the list, so the
    /// SelectedIndexChanged it fires is not counted as a user edit.
    private bool _seedingRatingList;
    /// The class ratings lists the picker is currently showing.
    private List<ClassBandSet> _ratingSets = new();
    private readonly DirtyGuard dirty = new();

    // Shell's DataTemplate makes the page with no arguments: a new race.
    public UpcomingRaceEditPage() : this(null)
    {
    }

    public UpcomingRaceEditPage(UpcomingRace? toEdit = null)
    {
        InitializeComponent();
        BasicsIcon.Drawable = RaceDetailsPage.SectionRoundel(MenuIcon.Flag);
        SequenceIcon.Drawable = RaceDetailsPage.SectionRoundel(MenuIcon.Clock);
        InformationIcon.Drawable = RaceDetailsPage.SectionRoundel(MenuIcon.Book);
        RaceNameIcon.Drawable = RaceDetailsPage.FieldGlyph(MenuIcon.Trophy);
        CourseIcon.Drawable = RaceDetailsPage.FieldGlyph(MenuIcon.Course);
        RatingListIcon.Drawable = RaceDetailsPage.FieldGlyph(MenuIcon.Bars);
        RaceDateIcon.Drawable = RaceDetailsPage.FieldGlyph(MenuIcon.Calendar);
        StartTimeIcon.Drawable = RaceDetailsPage.FieldGlyph(MenuIcon.Clock);
        RaceEndDateIcon.Drawable = RaceDetailsPage.FieldGlyph(MenuIcon.Calendar);
        RacesPerDayIcon.Drawable = RaceDetailsPage.FieldGlyph(MenuIcon.Flag);
        // The nav bar's back arrow runs this check instead of popping the page
        // outright, so unsaved edits get the save/discard/cancel prompt.
        NavBarView.ConfirmLeave = () => dirty.ConfirmLeaveAsync(this, SaveAsync);
        // The system back button/gesture goes through the same check.
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior
        {
            Command = new Command(async () => await LeaveIfConfirmedAsync())
        });
        CoursePicker.ItemsSource = CourseTypes.All;

        // This field is set here but isn't read anywhere on this page.
        isNew = toEdit == null;
        // Edits go to a copy, so a cancelled or discarded edit leaves the caller's race untouched.
        working = toEdit?.Copy() ?? new UpcomingRace
        {
            // Sensible new-race defaults: next week, midday, a 24 h race.
            Date = DateTime.Today.AddDays(7),
            StartTime = new TimeSpan(12, 0, 0),
            DurationHours = 24
        };

        RaceNameEntry.Text = working.Name;
        // This falls back even when the race came from toEdit, so an unset date shows next week
        // rather than year one.
        RaceDatePicker.Date = working.Date == default ? DateTime.Today.AddDays(7) : working.Date;
        StartTimePicker.Time = working.StartTime == default ? new TimeSpan(12, 0, 0) : working.StartTime;
        DurationEntry.Text = working.DurationHours > 0 ? working.DurationHours.ToString() : "24";
        WhatsAppLinkEntry.Text = working.WhatsAppGroupLink;
        RaceEntryUrlEntry.Text = working.RaceEntryUrl;
        DistanceEntry.Text = working.RaceDistanceNm > 0 ? working.RaceDistanceNm.ToString("0.##") : "";
        LastPortEntry.Text = working.FromPort;
        NextPortEntry.Text = working.ToPort;
        CoursePicker.SelectedItem = CourseTypes.Normalise(working.CourseType);
        // A race with no rating list of its own preselects the list from the saved watch-system
        // preferences.
        SeedRatingListPicker(working.RatingListId
            ?? WatchSystemConfig.LoadFromPreferences().RatingListId);

        ApplyBoatCall(working.BoatCallTime);
        // An unset end date starts equal to the start date, giving a one-day range.
        RaceEndDatePicker.Date = working.RaceEndDate == default ? RaceDatePicker.Date : working.RaceEndDate;
        RacesPerDayEntry.Text = working.RacesPerDay > 0 ? working.RacesPerDay.ToString() : "";
        ApplySailingInstructionsState();
        ShowClassStartsSummary();
        RefreshCourseHint();

        // Any edit to the form marks the page dirty.
        foreach (Entry entry in new[] { RaceNameEntry, DurationEntry, WhatsAppLinkEntry,
                     RaceEntryUrlEntry, DistanceEntry, LastPortEntry, NextPortEntry,
                     RacesPerDayEntry })
            entry.TextChanged += (_, _) => dirty.MarkDirty();
        RaceDatePicker.DateSelected += (_, _) => dirty.MarkDirty();
        // SelectedIndexChanged also fires while SeedRatingListPicker reloads
        // the list - that's not a user edit, so it doesn't count.
        RatingListPicker.SelectedIndexChanged += (_, _) =>
        { if (!_seedingRatingList) dirty.MarkDirty(); };
        StartTimePicker.PropertyChanged += (_, e) =>
        { if (e.PropertyName == TimePicker.TimeProperty.PropertyName) dirty.MarkDirty(); };
        RaceEndDatePicker.DateSelected += (_, _) => dirty.MarkDirty();
        BoatCallTimePicker.PropertyChanged += (_, e) =>
        { if (e.PropertyName == TimePicker.TimeProperty.PropertyName) dirty.MarkDirty(); };

        // Handlers attached above can fire during seeding only if seeding happens after they are
        // attached. This flag is set last, so OnCourseChanged ignores the XAML-wired changes
        // raised before this point.
        _ready = true;
    }

    /// Loads this starting system's own class ratings lists into the picker,
    /// selecting (or falling back) to the list chosen before.
    private void SeedRatingListPicker(Guid? wanted)
    {
        _seedingRatingList = true;
        try { _ratingSets = RaceRatingList.Fill(RatingListPicker, wanted); }
        finally { _seedingRatingList = false; }
    }

    private void OnCourseChanged(object? sender, EventArgs e)
    {
        // Course-type changes made while the constructor seeds the controls would otherwise count
        // as edits.
        if (_ready) dirty.MarkDirty();
        RefreshCourseHint();
    }

    private void ShowClassStartsSummary()
    {
        List<string> summary = working.ClassStarts
            .Where(c => c.IsComplete)
            .Select(c => c.Class.Trim() + " " + TimeFormat.Short(c.StartTime!.Value))
            .ToList();
        ClassStartsSummaryLabel.Text = summary.Count > 0
            ? "Other classes start: " + string.Join(" · ", summary)
              + ". You can change these on Race details once the race is"
              + " started."
            : "None set - the whole fleet starts together. Each class's own"
              + " gun time can be added on Race details once the race is"
              + " started.";
    }

    // Shows the watch-keeping hint, the voyage or location fields and the
    // regatta date range to match the chosen course type.
    private void RefreshCourseHint()
    {
        string? course = CoursePicker.SelectedItem?.ToString();
        NoWatchKeepingLabel.IsVisible = !CourseTypes.RequiresWatchKeeping(course);
        bool passage = CourseTypes.ShowsVoyage(course);
        VoyageLabel.Text = passage
            ? "Voyage (for the crew manifest at arrival)"
            : "Location (used for weather, tide and sun/moon)";
        NextPortEntry.IsVisible = passage;
        LastPortEntry.Placeholder = passage ? "From (e.g. Cowes)" : "Location (e.g. Cowes)";
        Microsoft.Maui.Controls.Grid.SetColumnSpan(LastPortEntry, passage ? 1 : 2);
        bool regatta = CourseTypes.IsRegatta(course);
        RegattaGrid.IsVisible = regatta;
        RegattaHintLabel.IsVisible = regatta;
        DurationStack.IsVisible = !regatta;
    }

    // =====================================================================
    //  BOAT CALL
    // =====================================================================

    /// Sets the Boat Call toggle and its time from a race value without the
    /// handlers treating it as a user edit.
    private void ApplyBoatCall(TimeSpan? boatCall)
    {
        // The flag must be set before IsToggled changes, because OnBoatCallToggled fires
        // synchronously and would otherwise mark the page dirty during construction.
        _seedingBoatCall = true;
        BoatCallTimePicker.Time = boatCall ?? DefaultBoatCall();
        BoatCallSwitch.IsToggled = boatCall.HasValue;
        _seedingBoatCall = false;
        // The visibility is refreshed explicitly. The toggle handler returns early while seeding
        // and so skips UpdateBoatCallState.
        UpdateBoatCallState();
    }

    /// Boat Call follows the toggle: the time row only shows while it's on.
    private void UpdateBoatCallState()
    {
        bool on = BoatCallSwitch.IsToggled;
        BoatCallTimeRow.IsVisible = on;
        BoatCallTimePicker.IsVisible = on;
        BoatCallHintLabel.IsVisible = on;
    }

    /// Two hours before the race start - the usual first reporting call.
    private TimeSpan DefaultBoatCall()
    {
        // The call is worked out from the start time currently in the picker, not from the saved
        // race. If the start is changed first, a newly enabled call follows it.
        TimeSpan call = PickerValues.TimeOrZero(StartTimePicker) - TimeSpan.FromHours(2);
        // This wraps round midnight. A 01:00 start gives -01:00, which becomes 23:00.
        if (call < TimeSpan.Zero) call += TimeSpan.FromHours(24);
        return call;
    }

    private void OnBoatCallToggled(object? sender, ToggledEventArgs e)
    {
        if (_seedingBoatCall) return;
        dirty.MarkDirty();
        // Enabling it shouldn't drop 00:00 into the picker - seed a sensible
        // default the first time, leaving whatever was there otherwise.
        if (e.Value && BoatCallTimePicker.Time == TimeSpan.Zero)
            BoatCallTimePicker.Time = DefaultBoatCall();
        UpdateBoatCallState();
    }

    private void ApplySailingInstructionsState()
    {
        // A link that is only whitespace counts as no link, so the raw entry stays visible for
        // typing.
        string url = RaceEntryUrlEntry.Text?.Trim() ?? "";
        bool hasUrl = !string.IsNullOrWhiteSpace(url);
        SailingInstructionsLink.Text = url;
        SailingInstructionsView.IsVisible = hasUrl;
        RaceEntryUrlEntry.IsVisible = !hasUrl;
        SailingInstructionsLabel.Text = hasUrl ? "Sailing Instructions" : "Sailing Instructions (optional)";
    }

    private void OnEditSailingInstructionsClicked(object? sender, EventArgs e)
    {
        SailingInstructionsView.IsVisible = false;
        RaceEntryUrlEntry.IsVisible = true;
        RaceEntryUrlEntry.Focus();
    }

    private async void OnOpenSailingInstructionsTapped(object? sender, EventArgs e)
    {
        // Only absolute URIs are opened, so a relative or empty entry is reported to the user
        // rather than handed to the launcher.
        if (!Uri.TryCreate(SailingInstructionsLink.Text ?? "", UriKind.Absolute, out Uri? uri))
        {
            await Dialogs.ShowAlert(this, "Bad link", "Sailing Instructions URL is missing or invalid.", "OK");
            return;
        }
        // Launcher failures are shown to the user instead of escaping the async void handler.
        try { await Launcher.Default.OpenAsync(uri); }
        catch (Exception ex) { await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK"); }
    }

    // =====================================================================
    //  DIRTY-AWARE LEAVE
    // =====================================================================

    /// The hardware/gesture back button - same dirty prompt as the on-screen
    /// back arrow.
    protected override bool OnBackButtonPressed()
    {
        // A clean page uses the default back behaviour. A dirty page cancels the pop here and
        // leaves the decision to the async prompt, which pops the page itself.
        if (!dirty.IsDirty) return base.OnBackButtonPressed();
        // The task is discarded because this override has to return synchronously. Any navigation
        // happens later, inside LeaveIfConfirmedAsync.
        _ = LeaveIfConfirmedAsync();
        return true;
    }

    /// Unsaved changes get the save/discard/cancel prompt before leaving.
    private async Task LeaveIfConfirmedAsync()
    {
        if (await dirty.ConfirmLeaveAsync(this, SaveAsync))
            await Navigation.PopAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The method stops before reseeding and before applying the read-only lock when the admin
        // gate refuses. Crew in read-only mode skip the gate entirely.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;
        // Re-reads the ratings lists each time the page comes back into view,
        // in case they changed meanwhile.
        try { SeedRatingListPicker(RaceRatingList.Picked(RatingListPicker, _ratingSets)?.Id); }
        catch (Exception ex) { CrashLog.Record("Upcoming race: class ratings", ex); }
        // The time pickers show the app's chosen time format.
        StartTimePicker.Format = TimeFormat.PickerFormat;
        BoatCallTimePicker.Format = TimeFormat.PickerFormat;
        // Cap the time pickers' width off Windows, and fix the widths of the
        // narrow entries.
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            StartTimePicker.MaximumWidthRequest = 204;
            BoatCallTimePicker.MaximumWidthRequest = 204;
        }
        RacesPerDayEntry.WidthRequest = 204;
        DistanceEntry.WidthRequest = 153;
        DurationEntry.WidthRequest = 153;
        ReadOnlyLock.Apply(this);
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (!await SaveAsync()) return;
        await Navigation.PopAsync();
    }

    /// Writes the form into working and persists it; true if the race was
    /// saved, false if validation failed. dirty.Clear() lets the caller
    /// navigate away without the unsaved-changes prompt.
    private async Task<bool> SaveAsync()
    {
        string name = AutoCapitalize.CapitalizeWords((RaceNameEntry.Text ?? "").Trim());
        if (string.IsNullOrWhiteSpace(name))
        {
            await Dialogs.ShowAlert(this, "Missing name", "Give the race a name first.", "OK");
            return false;
        }
        working.Name = name;
        working.Date = PickerValues.DateOrToday(RaceDatePicker);
        working.StartTime = PickerValues.TimeOrZero(StartTimePicker);
        // A non-numeric duration saves as 24 rather than failing validation.
        working.DurationHours = ParseInt(DurationEntry.Text, 24);
        working.WhatsAppGroupLink = WhatsAppLinkEntry.Text?.Trim() ?? "";
        working.RaceEntryUrl = RaceEntryUrlEntry.Text?.Trim() ?? "";
        // An unparseable distance saves as 0, and 0 is shown as an empty entry when the form is
        // next loaded.
        working.RaceDistanceNm = ParseDouble(DistanceEntry.Text, 0);
        working.FromPort = LastPortEntry.Text?.Trim() ?? "";
        working.ToPort = NextPortEntry.Text?.Trim() ?? "";
        working.CourseType = CoursePicker.SelectedItem?.ToString() ?? "";
        // Turning the toggle off discards the time, even though the picker still holds one.
        working.BoatCallTime = BoatCallSwitch.IsToggled ? BoatCallTimePicker.Time : null;
        // Which class ratings list the race's classes came from. Only
        // written when a list is actually chosen - an empty or unreadable
        // picker leaves any existing link alone.
        ClassBandSet? pickedRatings = RaceRatingList.Picked(RatingListPicker, _ratingSets);
        // An existing link is only overwritten when a list is actually chosen, so an empty picker
        // leaves it as it was.
        if (pickedRatings != null) working.RatingListId = pickedRatings.Id;
        // A multi-day event has no 24 h hours figure - the range does the job,
        // and the hours are worked out from its end date.
        if (CourseTypes.IsRegatta(working.CourseType))
        {
            working.RaceEndDate = PickerValues.DateOrToday(RaceEndDatePicker);
            // A negative value is stored as 0, which the form shows as empty.
            working.RacesPerDay = Math.Max(0, ParseInt(RacesPerDayEntry.Text, 0));
            // The hours are only replaced when a figure comes back for the range. If
            // DurationFromRegattaRange yields no int, the value parsed from DurationEntry stays,
            // and that falls back to 24 when the entry can't be parsed.
            if (WatchSystemConfig.DurationFromRegattaRange(working.Date,
                    working.StartTime, working.RaceEndDate) is int regattaHours)
                working.DurationHours = regattaHours;
        }
        else
        {
            working.RaceEndDate = default;
            working.RacesPerDay = 0;
        }

        List<UpcomingRace> races = FileManager.LoadUpcomingRaces();
        // The race is matched by Id against the freshly loaded list. An edit replaces the race in
        // place and a new race is appended. Because the constructor works on a copy, nothing
        // reaches the saved list until this write.
        int idx = races.FindIndex(r => r.Id == working.Id);
        if (idx >= 0) races[idx] = working;
        else races.Add(working);
        FileManager.SaveUpcomingRaces(races);
        // Clearing after the write lets the Save button and the leave prompt pop the page without
        // asking again.
        dirty.Clear();
        return true;
    }

    /// <summary>
    /// This pops without the dirty prompt, so unsaved edits are dropped silently.
    /// </summary>
    private async void OnCancelClicked(object? sender, EventArgs e)
        => await Navigation.PopAsync();

    /// <summary>
    /// Parsing uses the current culture, and anything unreadable gives the fallback.
    /// </summary>
    private static int ParseInt(string? text, int fallback)
        => int.TryParse(text, out int n) ? n : fallback;

    private static double ParseDouble(string? text, double fallback)
        => double.TryParse(text, out double n) ? n : fallback;
}
