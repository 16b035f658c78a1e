/*
 * Fills a race-details form either from an upcoming race being promoted or from saved watch-system
 * settings, then keeps three pieces of state consistent: the scheduled start, the AP minutes added
 * to it, and a sorted list of per-class starts. The start-time picker always shows the scheduled
 * start plus the AP minutes. Guard flags let code set controls without their change handlers
 * reacting as if the user had edited them. Rating-list picks feed the class names offered in each
 * class-start row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class RaceDetailsPage : ContentPage
{
    /// <summary>
    /// Set only when promoting, to the Id of the upcoming race the form was filled from.
    /// </summary>
    private readonly Guid? promotingUpcomingId;
    private bool _seedingBoatCall;
    /// <summary>
    /// True only while ApplyClassStarts sets the switch, so OnClassStartsToggled ignores that
    /// toggle and neither adds nor clears rows.
    /// </summary>
    private bool _seedingClassStarts;
    /// <summary>
    /// True while the rating picker is being refilled, so OnRatingListChanged does not harvest and
    /// rebuild rows halfway through the fill.
    /// </summary>
    private bool _seedingRatingList;
    /// <summary>
    /// Minutes the shown gun lies after _scheduledStart. A value of zero or less means no
    /// postponement and hides the note.
    /// </summary>
    private int _apMinutes;
    internal const double WideTimeFieldWidth = 204;
    internal const double DistanceDurationFieldWidth = 153;
    /// <summary>
    /// The start before any AP; the picker displays this value plus _apMinutes.
    /// </summary>
    private TimeSpan _scheduledStart;
    /// <summary>
    /// Set while ApplyApToStartPicker writes the picker, so the PropertyChanged handler does not
    /// treat that write as a user edit.
    /// </summary>
    private bool _rebasingStartPicker;
    private bool _rebuildingClassStarts;

    internal static MenuIconDrawable FieldGlyph(MenuIcon icon) =>
        new MenuIconDrawable { Icon = icon, TintKey = MenuIconDrawable.AccentKey(icon) };

    /// <summary>
    /// Draws a disc in the icon's accent colour, with the glyph tinted by "OnAccent" on top of it.
    /// </summary>
    internal static MenuIconDrawable SectionRoundel(MenuIcon icon) =>
        new MenuIconDrawable { Icon = icon, DiscKey = MenuIconDrawable.AccentKey(icon), TintKey = "OnAccent" };

    private List<ClassStart> _classStarts = new();
    private List<ClassBandSet> _ratingSets = new();

    // Shell's DataTemplate makes the page with no arguments: the race in hand, nothing promoted.
    public RaceDetailsPage() : this(null)
    {
    }

    /// <summary>
    /// Each field falls back to a default: a default date becomes today, a default start time
    /// becomes 12:00, a duration of zero or less becomes "24", and a distance of zero or less
    /// leaves the field blank.
    /// </summary>
    public RaceDetailsPage(UpcomingRace promoteFrom = null)
    {
        InitializeComponent();
        BasicsIcon.Drawable = SectionRoundel(MenuIcon.Flag);
        SequenceIcon.Drawable = SectionRoundel(MenuIcon.Clock);
        InformationIcon.Drawable = SectionRoundel(MenuIcon.Book);
        RaceNameIcon.Drawable = FieldGlyph(MenuIcon.Trophy);
        CourseIcon.Drawable = FieldGlyph(MenuIcon.Course);
        RatingListIcon.Drawable = FieldGlyph(MenuIcon.Bars);
        RaceDateIcon.Drawable = FieldGlyph(MenuIcon.Calendar);
        StartTimeIcon.Drawable = FieldGlyph(MenuIcon.Clock);
        RaceEndDateIcon.Drawable = FieldGlyph(MenuIcon.Calendar);
        RacesPerDayIcon.Drawable = FieldGlyph(MenuIcon.Flag);
        ApNotePennant.Drawable = new ApPennantDrawable();
        CoursePicker.ItemsSource = CourseTypes.All;

        var settings = WatchSystemConfig.LoadFromPreferences();
        if (promoteFrom != null)
        {
            promotingUpcomingId = promoteFrom.Id;
            RaceNameEntry.Text = promoteFrom.Name;
            RaceDatePicker.Date = promoteFrom.Date == default ? DateTime.Today : promoteFrom.Date;
            StartTimePicker.Time = promoteFrom.StartTime == default ? new TimeSpan(12, 0, 0) : promoteFrom.StartTime;
            DurationEntry.Text = promoteFrom.DurationHours <= 0 ? "24" : promoteFrom.DurationHours.ToString();
            DistanceEntry.Text = promoteFrom.RaceDistanceNm > 0 ? promoteFrom.RaceDistanceNm.ToString("0.##") : "";
            RaceEntryUrlEntry.Text = promoteFrom.RaceEntryUrl;
            LastPortEntry.Text = promoteFrom.FromPort;
            NextPortEntry.Text = promoteFrom.ToPort;
            CoursePicker.SelectedItem = CourseTypes.Normalise(promoteFrom.CourseType);
            ApplyBoatCall(promoteFrom.BoatCallTime);
        }
        else
        {
            RaceNameEntry.Text = settings.RaceName;
            RaceDatePicker.Date = settings.RaceDate == default ? DateTime.Today : settings.RaceDate;
            StartTimePicker.Time = settings.StartTime == default ? new TimeSpan(12, 0, 0) : settings.StartTime;
            DurationEntry.Text = settings.DurationHours <= 0 ? "24" : settings.DurationHours.ToString();
            DistanceEntry.Text = settings.RaceDistanceNm > 0 ? settings.RaceDistanceNm.ToString("0.##") : "";
            RaceEntryUrlEntry.Text = settings.RaceEntryUrl;
            LastPortEntry.Text = settings.LastPort;
            NextPortEntry.Text = settings.NextPort;
            CoursePicker.SelectedItem = CourseTypes.Normalise(settings.CourseType);
            ApplyBoatCall(settings.BoatCallTime);
        }

        // Falls back to the settings list when there is no promoted race or the promoted race
        // carries no list id.
        SeedRatingListPicker(promoteFrom?.RatingListId ?? settings.RatingListId);
        // A club race, or one that already has starts, keeps its own list even when that list is
        // empty. It does not inherit starts from settings.
        ApplyClassStarts(promoteFrom != null && (promoteFrom.IsFromClub || promoteFrom.ClassStarts.Count > 0)
            ? promoteFrom.ClassStarts
            : settings.ClassStarts);

        DateTime endDate = promoteFrom != null ? promoteFrom.RaceEndDate : settings.RaceEndDate;
        int racesPerDay = promoteFrom != null ? promoteFrom.RacesPerDay : settings.RacesPerDay;
        // An unset end date falls back to the race date that is already in the picker.
        RaceEndDatePicker.Date = endDate == default ? RaceDatePicker.Date : endDate;
        RacesPerDayEntry.Text = racesPerDay > 0 ? racesPerDay.ToString() : "";

        // A promoted race starts with no AP. The picker time read next becomes the scheduled
        // start, which ApplyApToStartPicker then shifts; for example, 12:00 with 15 saved minutes
        // shows 12:15.
        _apMinutes = promoteFrom != null ? 0 : settings.StartPostponementMinutes;
        _scheduledStart = PickerValues.TimeOrZero(StartTimePicker);
        ApplyApToStartPicker();
        StartTimePicker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != TimePicker.TimeProperty.PropertyName) return;
            if (_rebasingStartPicker) return;
            ApplyEditedGun(PickerValues.TimeOrZero(StartTimePicker), ref _scheduledStart, ref _apMinutes);
            RefreshApNote();
        };
        RefreshApNote();
        ApplySailingInstructionsState();
        RefreshCourseHint();
    }

    private void SeedRatingListPicker(Guid? wanted)
    {
        _seedingRatingList = true;
        try
        {
            // The returned sets are kept so PickedBands can map the picker's selection back to its
            // bands. The finally block clears the flag even if Fill throws.
            _ratingSets = RaceRatingList.Fill(RatingListPicker, wanted);
        }
        finally
        {
            _seedingRatingList = false;
        }
    }

    /// <summary>
    /// With no list picked, so Picked yields null, the bands saved by FileManager are used instead.
    /// </summary>
    private List<ClassBand> PickedBands() =>
        RaceRatingList.Picked(RatingListPicker, _ratingSets)?.Bands ?? FileManager.LoadClassBands();

    private void OnRatingListChanged(object sender, EventArgs e)
    {
        if (_seedingRatingList) return;
        // Values typed into the rows are harvested before the rows are rebuilt, so they are not
        // lost.
        HarvestClassStarts();
        RebuildClassStarts();
    }

    private void ApplyClassStarts(List<ClassStart> saved)
    {
        // Copies every entry, so edits made on this page never touch the caller's list. A null
        // list becomes empty.
        _classStarts = (saved ?? new List<ClassStart>())
            .Select(c => new ClassStart { Class = c.Class, StartTime = c.StartTime, ApMinutes = c.ApMinutes })
            .ToList();
        _seedingClassStarts = true;
        ClassStartsSwitch.IsToggled = _classStarts.Count > 0;
        _seedingClassStarts = false;
        RebuildClassStarts();
    }

    private void RefreshApNote()
    {
        if (_apMinutes <= 0)
        {
            ApNoteRow.IsVisible = false;
            return;
        }
        ApNoteLabel.Text = $"AP +{_apMinutes} — original start was {TimeFormat.Short(ScheduledStart)}.";
        ApNoteRow.IsVisible = true;
    }

    private TimeSpan ScheduledStart => _scheduledStart;

    /// <summary>
    /// Without AP, the shown time simply becomes the new schedule. With AP, the schedule stays
    /// fixed and the rounded forward gap becomes the AP: scheduled 12:00 with AP 15, changed to
    /// 12:40, gives AP 40. Changing it to 11:50 instead drops the AP, and 11:50 becomes the
    /// schedule.
    /// </summary>
    private static void ApplyEditedGun(TimeSpan shown, ref TimeSpan scheduled, ref int apMinutes)
    {
        if (apMinutes <= 0)
        {
            scheduled = shown;
            return;
        }
        int minutes = (int)Math.Round(SignedMinutesBetween(scheduled, shown));
        if (minutes < 0)
        {
            scheduled = shown;
            apMinutes = 0;
            return;
        }
        apMinutes = minutes;
    }

    /// <summary>
    /// Wraps the difference into the range (-720, 720] so the shorter way round midnight wins: from
    /// 23:50 to 00:10 gives +20, not -1420.
    /// </summary>
    private static double SignedMinutesBetween(TimeSpan from, TimeSpan to)
    {
        double minutes = (to - from).TotalMinutes;
        while (minutes > 720) minutes -= 1440;
        while (minutes <= -720) minutes += 1440;
        return minutes;
    }

    private void ApplyApToStartPicker()
    {
        TimeSpan shown = NormalizeTimeOfDay(_scheduledStart + TimeSpan.FromMinutes(_apMinutes));
        // Writes only on a real change, so no needless change event fires.
        if (StartTimePicker.Time != shown)
        {
            _rebasingStartPicker = true;
            StartTimePicker.Time = shown;
            _rebasingStartPicker = false;
        }
        RefreshApNote();
    }

    private void SortClassStarts()
    {
        // Rows whose IsComplete is false sort first; rows where it is true or null come after.
        // Within each group, rows sort by wrapped offset from our gun, and rows with no time come
        // last. With a 12:00 gun, 11:55 (offset -5) comes before 12:10 (offset +10).
        _classStarts = _classStarts
            .OrderBy(c => c.IsComplete != false ? 1 : 0)
            .ThenBy(c => c.StartTime is { } t ? OffsetFromOurGun(t) : double.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Uses the same midnight wrap as SignedMinutesBetween, measured from ScheduledStart.
    /// </summary>
    private double OffsetFromOurGun(TimeSpan classTime)
    {
        double minutes = (classTime - ScheduledStart).TotalMinutes;
        while (minutes > 720) minutes -= 1440;
        while (minutes <= -720) minutes += 1440;
        return minutes;
    }

    private void OnClassStartsToggled(object sender, ToggledEventArgs e)
    {
        if (_seedingClassStarts) return;
        if (e.Value)
        {
            // Turning the switch on adds one blank row only if there are none. Turning it off
            // discards every row.
            if (_classStarts.Count == 0)
                _classStarts.Add(NewClassStart());
        }
        else
        {
            _classStarts.Clear();
        }
        RebuildClassStarts();
    }

    private void OnAddClassStartClicked(object sender, EventArgs e)
    {
        HarvestClassStarts();
        _classStarts.Add(NewClassStart());
        RebuildClassStarts();
    }

    /// <summary>
    /// A new row has no class and starts at our own scheduled gun.
    /// </summary>
    private ClassStart NewClassStart() => new ClassStart { Class = "", StartTime = ScheduledStart };

    private void RebuildClassStarts()
    {
        _rebuildingClassStarts = true;
        try
        {
            RebuildClassStartsCore();
        }
        finally
        {
            _rebuildingClassStarts = false;
        }
    }

    /// <summary>
    /// Sorting comes before the rows are built, so each index i handed to BuildClassStartRow
    /// matches the sorted list.
    /// </summary>
    private void RebuildClassStartsCore()
    {
        ClassStartsList.Children.Clear();
        SortClassStarts();
        bool on = ClassStartsSwitch.IsToggled;
        ClassStartsList.IsVisible = on;
        // The add button stays hidden for read-only crew even while the switch is on.
        AddClassStartButton.IsVisible = on && !CrewReadOnly.IsReadOnly;
        ClassStartsHintLabel.IsVisible = on;
        if (!on) return;

        // Class choices are the distinct trimmed competitor classes, compared case-insensitively.
        // Band names not already present are appended, and then the whole list is ordered by
        // rating.
        var classes = FileManager.LoadCompetitors()
            .Select(c => (c.Class ?? "").Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var bands = PickedBands();
        foreach (var band in bands)
        {
            string name = (band.Name ?? "").Trim();
            if (name.Length > 0 && !classes.Contains(name, StringComparer.OrdinalIgnoreCase))
                classes.Add(name);
        }
        SortClassesByRatingDesc(classes, bands);
        for (int i = 0; i < _classStarts.Count; i++)
            ClassStartsList.Children.Add(BuildClassStartRow(i, classes));
    }

    // Highest-rated band first (by its lower rating bound, since an open top reads as 0); names no
    // band knows keep their order after the known ones. Sorted in place, stably.
    private static void SortClassesByRatingDesc(List<string> classes, List<ClassBand> bands)
    {
        // Returns null when no band matches the name, and those names sort after the known ones.
        // For example, bands A (min 30) and B (min 10) plus an unknown X give A, B, X.
        double? RatingOf(string name) => bands
            .FirstOrDefault(b => string.Equals((b.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))?.MinRating;
        var sorted = classes
            .OrderBy(c => RatingOf(c).HasValue ? 0 : 1)
            .ThenByDescending(c => RatingOf(c) ?? 0)
            .ToList();
        classes.Clear();
        classes.AddRange(sorted);
    }

    private bool ClassTakenByAnotherRow(string className, int exceptIndex)
    {
        // Blank names never count as taken, so several rows can stay empty at once. Other names
        // are compared after trimming and ignoring case.
        string wanted = (className ?? "").Trim();
        if (wanted.Length == 0) return false;
        for (int i = 0; i < _classStarts.Count; i++)
        {
            if (i == exceptIndex) continue;
            if (string.Equals((_classStarts[i].Class ?? "").Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
