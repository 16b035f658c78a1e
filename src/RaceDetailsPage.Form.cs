/*
 * Builds and drives the race details form. Each class-start row is a grid holding a class picker,
 * an optional AP pennant, a time picker and a delete button, all backed by the working list
 * _classStarts. Every row handler copies the on-screen rows back into that list with
 * HarvestClassStarts, changes the list and then calls RebuildClassStarts, because the handlers
 * capture the row's index at build time. OnAppearing loads the stored config, merges the stored
 * per-class AP minutes into the working rows and rebuilds them. OnSaveClicked writes the form into
 * a freshly loaded config, saves it and shifts the watch schedule by however far the start moved.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SyneVan;

public partial class RaceDetailsPage
{
    /// <summary>
    /// Builds the row for _classStarts[index]. Every handler below captures this index, so a row is
    /// only valid until the list changes, and the handlers check index against the current Count
    /// before writing.
    /// </summary>
    View BuildClassStartRow(int index, List<string> knownClasses)
    {
        var row      = _classStarts[index];
        var readOnly = CrewReadOnly.IsReadOnly;

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
            },
            RowDefinitions = { new RowDefinition { Height = 44 } },
            ColumnSpacing = 12,
        };

        // The right cell hosts the AP pennant (when the class is running an AP), the class's
        // start time and the delete button.
        var rightCell = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 8,
        };
        grid.Add(rightCell, column: 1);

        // Classes already used by another row are left out, so one class can't be given two guns.
        var available = AlmanacTypes.WithNewOption(knownClasses
            .Where(c => !ClassTakenByAnotherRow(c, index))
            .ToList(), row.Class);

        // The pennant is tied to this row's own AP minutes, not the race-wide postponement, and
        // crew in read-only mode never get the tap target that clears it.
        bool showApPennant = row.ApMinutes > 0 && !readOnly;

        var classPicker = new Picker
        {
            Title            = "",
            ItemsSource      = available,
            SelectedItem     = string.IsNullOrWhiteSpace(row.Class)
                                 ? null
                                 : available.FirstOrDefault(o => string.Equals(o, row.Class, StringComparison.OrdinalIgnoreCase)),
            VerticalOptions  = LayoutOptions.Fill,
            HeightRequest    = 44,
            MinimumHeightRequest = 44,
            IsEnabled        = !readOnly,
        };
        classPicker.SetDynamicResource(Picker.TextColorProperty, "BrandOffWhite");

        classPicker.SelectedIndexChanged += async (_, _) =>
        {
            // Setting values on freshly built rows raises this event too; the flag makes those
            // programmatic changes write nothing back.
            if (_rebuildingClassStarts) return;

            var selected = classPicker.SelectedItem as string;
            // Picking the "New…" entry asks for a name rather than storing the entry's own text as
            // a class.
            if (string.Equals(selected, "New…", StringComparison.Ordinal))
            {
                // A cancelled prompt yields null through ?., and the name is trimmed before it is
                // checked for duplicates.
                var typed = (await Dialogs.ShowPrompt(this,
                    "New class", "Class name:",
                    "Add", "Cancel", placeholder: "e.g. IRC 2"))?.Trim();

                // The harvest runs after the await because other rows may have been edited while
                // the prompt was open; it skips this row's class, which still shows "New…".
                HarvestClassStarts();

                if (ClassTakenByAnotherRow(typed, index))
                {
                    await Dialogs.ShowAlert(this,
                        "Already listed",
                        typed + " already has a start time in this sequence. Edit that row instead — a class only gets one gun.",
                        "OK");
                    // Clearing the name keeps the row's previous class instead of creating a
                    // second row for the same class.
                    typed = null;
                }
                // The row may have been deleted during the prompt, so the index is checked against
                // the list again.
                if (index < _classStarts.Count && !string.IsNullOrWhiteSpace(typed))
                    _classStarts[index].Class = typed!;

                // The rebuild always runs, even after a cancel, so the picker leaves "New…" and
                // shows the row's stored class again.
                RebuildClassStarts();
            }
            else
            {
                // The class is written before the harvest; the rebuild then refreshes the other
                // rows' option lists so they no longer offer the class just taken.
                if (index < _classStarts.Count)
                    _classStarts[index].Class = (selected ?? "").Trim();
                HarvestClassStarts();
                RebuildClassStarts();
            }
        };

        // Overlays the picker with a hint while the row has no class; InputTransparent lets taps
        // fall through to the picker underneath.
        var placeholder = new Label
        {
            Text            = "Class",
            VerticalOptions = LayoutOptions.Center,
            Margin          = new Thickness(12, 0),
            InputTransparent = true,
            IsVisible       = string.IsNullOrWhiteSpace(row.Class)
        };
        placeholder.SetDynamicResource(Label.TextColorProperty, "BrandMuted");

        var classFrame = new Border
        {
            StrokeThickness      = 1,
            StrokeShape          = new RoundRectangle { CornerRadius = 8 },
            HeightRequest        = 44,
            MinimumHeightRequest = 44,
            VerticalOptions      = LayoutOptions.Fill,
            Padding              = 0,
            Content = new Grid
            {
                Children = { classPicker, placeholder, new PickerCaret() },
                HeightRequest      = 44,
                VerticalOptions    = LayoutOptions.Fill,
                Padding            = 0
            }
        };

        classFrame.SetDynamicResource(Border.StrokeProperty, "BrandStrokeBrush");
        grid.Add(classFrame, column: 0);

        // The AP pennant, in the right cell, tappable to bring the AP down.
        if (showApPennant)
        {
            // InputTransparent on the drawing lets taps reach the badge's recognizer instead of
            // being swallowed by the GraphicsView.
            var pennant = new GraphicsView
            {
                Drawable             = new ApPennantDrawable(),
                WidthRequest         = 26,
                HeightRequest        = 15,
                VerticalOptions      = LayoutOptions.Center,
                InputTransparent     = true,
            };

            var badge = new Border
            {
                StrokeShape     = new RoundRectangle { CornerRadius = 5 },
                StrokeThickness = 1,
                Padding         = new Thickness(5, 3),
                VerticalOptions = LayoutOptions.Center,
                Content         = pennant,
            };
            badge.SetDynamicResource(Border.BackgroundColorProperty, "BrandSurfaceAlt");
            badge.SetDynamicResource(Border.StrokeProperty, "BrandStrokeBrush");

            var tap = new TapGestureRecognizer();
            // Uses the captured index; ClearApFromRowAsync checks it against the list again before
            // acting.
            tap.Tapped += async (_, _) => await ClearApFromRowAsync(index);
            badge.GestureRecognizers.Add(tap);

            rightCell.Add(badge, column: 0);
        }

        // Shows the gun plus the AP minutes, wrapped into one day. A row with no gun of its own
        // uses ScheduledStart. Example: gun 23:50 with 20 AP minutes is 24:10, which is shown as
        // 00:10.
        var timePicker = new TimePicker
        {
            Time              = NormalizeTimeOfDay((row.StartTime ?? ScheduledStart) + TimeSpan.FromMinutes(row.ApMinutes)),
            Format            = TimeFormat.PickerFormat,
            VerticalOptions   = LayoutOptions.Center,
            HeightRequest     = 44,
            IsEnabled         = !readOnly,
        };
        timePicker.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property, so only Time changes are handled.
            if (e.PropertyName != TimePicker.TimeProperty.PropertyName) return;
            if (_rebuildingClassStarts) return;
            if (index < _classStarts.Count)
                EditClassRowTime(_classStarts[index], PickerValues.TimeOrZero(timePicker));
            HarvestClassStarts();
            RebuildClassStarts();
        };
        // Without a pennant, the time picker moves into the first, auto-sized column.
        rightCell.Add(timePicker, column: showApPennant ? 1 : 0);

        var deleteButton = new ActionButton
        {
            Kind       = ActionButton.ActionKind.Delete,
            IconOnly   = true,
            Compact    = true,
            IsVisible  = !readOnly,
        };
        deleteButton.Clicked += (_, _) =>
        {
            // Harvesting before removal keeps unsaved edits on the other rows, which the rebuild
            // would otherwise discard.
            HarvestClassStarts();
            if (index < _classStarts.Count) _classStarts.RemoveAt(index);
            // Once the last row is gone the class-starts switch is turned off, with
            // _seedingClassStarts raised only for that assignment.
            if (_classStarts.Count == 0)
            {
                _seedingClassStarts = true;
                ClassStartsSwitch.IsToggled = false;
                _seedingClassStarts = false;
            }
            RebuildClassStarts();
        };
        rightCell.Add(deleteButton, column: 2);

        return grid;
    }

    /// <summary>
    /// Drops one class's AP and reverts its start time to the scheduled one. Per class, not per
    /// race: every other class keeps its own AP.
    /// </summary>
    async Task ClearApFromRowAsync(int index)
    {
        // The list may have shrunk since the row was built.
        if (index >= _classStarts.Count) return;

        var shownName = string.IsNullOrWhiteSpace(_classStarts[index].Class)
                     ? "this class" : _classStarts[index].Class;
        // The alert's result decides the outcome: declining leaves both the stored and the working
        // AP untouched.
        if (!await Dialogs.ShowAlert(this, "Take the AP down for this class?",
                "Reverts " + shownName + " to its scheduled start time. Every other class — and our own gun — keeps its own AP as it stands.",
                "AP down", "Leave it"))
            return;

        HarvestClassStarts();

        // The name is read after the harvest so that it matches the class currently shown.
        var name = (_classStarts[index].Class ?? "").Trim();

        // Straight to the stored config, for this class only.
        var stored = WatchSystemConfig.LoadFromPreferences();
        var match = stored.ClassStarts.FirstOrDefault(c =>
            string.Equals((c.Class ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (match != null) match.ApMinutes = 0;
        WatchSystemConfig.SaveToPreferences(stored, true);

        // With AP at zero, the rebuilt row shows just the gun. Example: gun 10:00 with AP 15
        // showed 10:15, and now shows 10:00.
        _classStarts[index].ApMinutes = 0;
        RebuildClassStarts();
    }

    void HarvestClassStarts()
    {
        // Pairs on-screen children with working rows by position and stops at whichever is
        // shorter, so the child order must match _classStarts.
        for (int i = 0; i < ClassStartsList.Children.Count && i < _classStarts.Count; i++)
        {
            if (ClassStartsList.Children[i] is not Grid rowGrid) continue;

            if (rowGrid.Children.FirstOrDefault(c => c is Picker) is Picker classPicker)
            {
                var selected = (classPicker.SelectedItem as string ?? "").Trim();
                // A row still showing "New…" keeps its previous class while its prompt is pending.
                if (!string.Equals(selected, "New…", StringComparison.Ordinal))
                    _classStarts[i].Class = selected;
            }

            if (rowGrid.Children.FirstOrDefault(c => c is TimePicker) is TimePicker timePicker)
                EditClassRowTime(_classStarts[i], PickerValues.TimeOrZero(timePicker));
        }
    }

    /// <summary>
    /// Applies a row's shown time through <see cref="ApplyEditedGun"/>, splitting it into the
    /// row's gun and its AP minutes.
    /// </summary>
    static void EditClassRowTime(ClassStart row, TimeSpan shown)
    {
        // A row with no gun yet takes the shown time as its starting gun before ApplyEditedGun
        // adjusts gun and AP by reference.
        var gun = row.StartTime ?? shown;
        var ap  = row.ApMinutes;

        ApplyEditedGun(shown, ref gun, ref ap);

        row.StartTime = gun;
        row.ApMinutes = ap;
    }

    /// <summary>
    /// Takes each class's AP minutes from the stored config into the working copy, matched by class.
    /// </summary>
    void SyncClassApFromStore(WatchSystemConfig stored)
    {
        // Only the AP minutes are taken from the store; the class and gun stay as edited. Rows
        // with a blank class, or with no stored match, keep their working AP.
        foreach (var row in _classStarts)
        {
            var name = (row.Class ?? "").Trim();
            if (name.Length == 0) continue;

            var fromStore = stored.ClassStarts.FirstOrDefault(c =>
                string.Equals((c.Class ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (fromStore != null) row.ApMinutes = fromStore.ApMinutes;
        }
    }

    static TimeSpan NormalizeTimeOfDay(TimeSpan t)
    {
        var totalMinutes = t.TotalMinutes;
        // Wraps any span into [0, 1440) minutes. The inner % keeps the sign, so the + 1440 and
        // second % handle negatives: -30 becomes 1410, which is 23:30, and 1450 becomes 10, which
        // is 00:10.
        return TimeSpan.FromMinutes((totalMinutes % 1440 + 1440) % 1440);
    }

    void OnCourseChanged(object sender, EventArgs e) => RefreshCourseHint();

    /// <summary>
    /// Shows whether the course keeps watches, switches Voyage to Location when there's no
    /// passage, and shows the regatta fields only for a regatta.
    /// </summary>
    void RefreshCourseHint()
    {
        // A null selection is passed through as null, so every CourseTypes check below runs even
        // with no course picked.
        var type = CoursePicker.SelectedItem?.ToString();

        NoWatchKeepingLabel.IsVisible = !CourseTypes.RequiresWatchKeeping(type);

        var voyage = CourseTypes.ShowsVoyage(type);
        VoyageLabel.Text     = voyage ? "Voyage (for the crew manifest at arrival)" : "Location (used for weather, tide and sun/moon)";
        NextPortEntry.IsVisible = voyage;
        LastPortEntry.Placeholder = voyage ? "From (e.g. Cowes)" : "Location (e.g. Cowes)";
        // Without the destination entry, the single location entry spans both columns.
        Grid.SetColumnSpan(LastPortEntry, voyage ? 1 : 2);

        var regatta = CourseTypes.IsRegatta(type);
        RegattaGrid.IsVisible      = regatta;
        RegattaHintLabel.IsVisible = regatta;
        // A regatta takes its duration from its date range, so the duration field is hidden for
        // it.
        DurationStack.IsVisible    = !regatta;
    }

    /// <summary>
    /// Sets the boat call control without firing the toggle handler, which would otherwise
    /// clobber whatever we just loaded. Without a call, the picker defaults to two hours before
    /// the start time.
    /// </summary>
    void ApplyBoatCall(TimeSpan? boatCall)
    {
        // The time is set before the switch so that the picker already holds the loaded or default
        // value when the switch turns on.
        _seedingBoatCall = true;
        BoatCallTimePicker.Time  = boatCall ?? DefaultBoatCall();
        BoatCallSwitch.IsToggled = boatCall.HasValue;
        _seedingBoatCall = false;
        // Called explicitly because the toggle handler returned early while the flag was up.
        UpdateBoatCallState();
    }

    TimeSpan DefaultBoatCall()
    {
        // Two hours before the start, wrapped back into the day when the start is before 02:00.
        var defaultCall = ScheduledStart - TimeSpan.FromHours(2);
        // Example: a 01:00 start gives -01:00, which wraps to 23:00 the previous evening.
        if (defaultCall < TimeSpan.Zero) defaultCall += TimeSpan.FromHours(24);
        return defaultCall;
    }

    void OnBoatCallToggled(object sender, ToggledEventArgs e)
    {
        if (_seedingBoatCall) return;
        // Turning the call on with the picker at 00:00 fills in the default; a real midnight call
        // is replaced the same way.
        if (e.Value && BoatCallTimePicker.Time == TimeSpan.Zero)
            BoatCallTimePicker.Time = DefaultBoatCall();
        UpdateBoatCallState();
    }

    /// <summary>
    /// Hides the call's time and its explanation until the switch is on. The switch and its
    /// question stay.
    /// </summary>
    void UpdateBoatCallState()
    {
        var on = BoatCallSwitch.IsToggled;
        BoatCallTimeRow.IsVisible    = on;
        BoatCallTimePicker.IsVisible = on;
        BoatCallHintLabel.IsVisible  = on;
    }

    void ApplySailingInstructionsState()
    {
        // The entry's text is the only source, so the link view appears only once a URL has been
        // typed.
        var url = RaceEntryUrlEntry.Text?.Trim() ?? "";
        var hasSavedUrl = !string.IsNullOrWhiteSpace(url);

        // A saved URL swaps the entry for the link view, which is opened by
        // OnOpenSailingInstructionsTapped.
        SailingInstructionsLink.Text = url;
        SailingInstructionsView.IsVisible = hasSavedUrl;
        RaceEntryUrlEntry.IsVisible = !hasSavedUrl;
        SailingInstructionsLabel.Text = hasSavedUrl ? "Sailing Instructions" : "Sailing Instructions (optional)";
    }

    void OnEditSailingInstructionsClicked(object sender, EventArgs e)
    {
        // Brings the entry back for editing; ApplySailingInstructionsState swaps them back after
        // the next save.
        SailingInstructionsView.IsVisible = false;
        RaceEntryUrlEntry.IsVisible = true;
        RaceEntryUrlEntry.Focus();
    }

    async void OnOpenSailingInstructionsTapped(object sender, EventArgs e)
    {
        // Only absolute URIs are opened; relative or empty text gets an alert instead.
        if (!System.Uri.TryCreate(SailingInstructionsLink.Text ?? "", UriKind.Absolute, out var uri))
        {
            await Dialogs.ShowAlert(this,
                "Bad link", "Sailing Instructions URL is missing or invalid.", "OK");
            return;
        }

        // This is an async void handler, so launch failures are caught here and shown rather than
        // left unhandled.
        try
        {
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this,
                "Couldn't open", ex.Message, "OK");
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Crew can READ the race, not rewrite it.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;

        ApplyReadOnly();

        // A broken rating list must not crash the page.
        try { SeedRatingListPicker(RaceRatingList.Picked(RatingListPicker, _ratingSets)?.Id); }
        catch (Exception ex) { CrashLog.Record("Race details: class ratings", ex); }

        StartTimePicker.Format   = TimeFormat.PickerFormat;
        BoatCallTimePicker.Format = TimeFormat.PickerFormat;

        // The time pickers are capped in width everywhere but on Windows.
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            StartTimePicker.MaximumWidthRequest   = WideTimeFieldWidth;
            BoatCallTimePicker.MaximumWidthRequest = WideTimeFieldWidth;
        }
        RacesPerDayEntry.WidthRequest = WideTimeFieldWidth;
        DistanceEntry.WidthRequest = DistanceDurationFieldWidth;
        DurationEntry.WidthRequest = DistanceDurationFieldWidth;

        // Save the in-flight working copy of the list before the rows are rebuilt.
        HarvestClassStarts();

        // While promoting an upcoming race, storage still holds the old race, so it isn't read here.
        var promoting = promotingUpcomingId.HasValue;
        // With no config, the AP is zero and SyncClassApFromStore is skipped, so the working rows
        // keep their own AP minutes.
        var config = promoting ? null : WatchSystemConfig.LoadFromPreferences();
        _apMinutes = config?.StartPostponementMinutes ?? 0;
        ApplyApToStartPicker();
        // Picks up AP changes written straight to storage, such as those made by
        // ClearApFromRowAsync.
        if (config != null) SyncClassApFromStore(config);
        RebuildClassStarts();

        // Let a running race be ended from here.
        RefreshLifecycleButtons();
    }

    void ApplyReadOnly()
    {
        var readOnly = CrewReadOnly.IsReadOnly;

        ReadOnlyBanner.Text      = readOnly ? CrewReadOnly.Explanation : "";
        ReadOnlyBanner.IsVisible = readOnly;

        // Crew can still see every field but cannot change them; the add-row button and the
        // sailing-instructions edit button are hidden instead of disabled.
        CrewReadOnly.ApplyTo(
            RaceNameEntry, RaceDatePicker, StartTimePicker,
            BoatCallSwitch, BoatCallTimePicker,
            ClassStartsSwitch, DurationEntry, DistanceEntry, CoursePicker,
            RatingListPicker, RaceEntryUrlEntry, LastPortEntry, NextPortEntry,
            RaceEndDatePicker, RacesPerDayEntry);

        CrewReadOnly.HideFrom(AddClassStartButton);

        // The sailing-instructions edit control is hidden in display mode, not just disabled.
        CrewReadOnly.HideFrom(EditSailingInstructionsButton);
    }

    void RefreshLifecycleButtons()
    {
        var promoting = promotingUpcomingId.HasValue;
        var now = BoatClock.Now();
        var c = WatchSystemConfig.LoadFromPreferences();
        // Running means a race date is set, the effective start has passed, the race hasn't been
        // ended, and it isn't a delivery schedule. Only a running race offers End race.
        var running = c.RaceDate != default
                    && c.EffectiveRaceStart <= now
                    && c.RaceEndedAt is null
                    && !c.IsDeliverySchedule;
        var canAct = !CrewReadOnly.IsReadOnly;

        // No save while this IS the new race being promoted.
        SaveDetailsButton.IsVisible   = canAct && !promoting;
        EndRaceButton.IsVisible       = canAct && !promoting && running;
        StartNewRaceButton.IsVisible    = canAct && promoting;
        StartNewRaceTopButton.IsVisible = canAct && promoting;
    }

    async void OnEndRaceClicked(object? sender, EventArgs e)
    {
        // Ending a race is an admin action.
        if (!await AdminGate.EnsureAllowedAsync(this)) return;

        var choice = await FinishTiming.AskAsync(this);
        if (choice == FinishTiming.EndChoice.Cancel) return;

        // The race is ended before either branch, so the button refresh and the push happen even
        // when finish timing is opened next.
        RaceLifecycle.EndRaceNow();
        RefreshLifecycleButtons();
        WatchSyncBridge.PushFromDiskAsync();

        if (choice == FinishTiming.EndChoice.EndAndTime)
        {
            await FinishTiming.OpenAsync(this);
            return;
        }

        await Dialogs.ShowAlert(this,
            "Race ended",
            "Notifications cancelled. Home will show 'Race complete'.",
            "OK");
    }

    void ApplyFormToConfig(WatchSystemConfig config)
    {
        // The date falls back to today, and the start comes from ScheduledStart, with the
        // postponement kept apart in StartPostponementMinutes.
        config.RaceName           = AutoCapitalize.CapitalizeWords((RaceNameEntry.Text ?? "").Trim());
        config.RaceDate           = PickerValues.DateOrToday(RaceDatePicker);
        config.StartTime          = ScheduledStart;
        config.StartPostponementMinutes = _apMinutes;
        config.DurationHours = ParseInt(DurationEntry.Text, 24);
        config.RaceDistanceNm     = ParseDouble(DistanceEntry.Text, 0);
        config.BoatCallTime       = BoatCallSwitch.IsToggled ? BoatCallTimePicker.Time : null;

        // A regatta spans days: its duration is worked out of the two dates. Everything else keeps
        // its own single duration, and writing zeros clears a previous regatta's range.
        if (CourseTypes.IsRegatta(CoursePicker.SelectedItem?.ToString()))
        {
            config.RaceEndDate  = PickerValues.DateOrToday(RaceEndDatePicker);
            // A negative races-per-day value is clamped to zero.
            config.RacesPerDay  = Math.Max(0, ParseInt(RacesPerDayEntry.Text, 0));

            // The date-range duration replaces the typed duration only when
            // DurationFromRegattaRange returns a value.
            if (WatchSystemConfig.DurationFromRegattaRange(config.RaceDate, config.StartTime, config.RaceEndDate) is { } span)
                config.DurationHours = span;
        }
        else
        {
            config.RaceEndDate  = default;
            config.RacesPerDay  = 0;
        }

        // Harvest the class rows first, then order them before reading the list back.
        HarvestClassStarts();

        // The harvest comes before sorting so that the rows sorted and saved match the screen.
        SortClassStarts();

        // Only complete rows are saved.
        config.ClassStarts = _classStarts
            .Where(c => c.IsComplete)
            .Select(c => new ClassStart { Class = c.Class.Trim(), StartTime = c.StartTime, ApMinutes = c.ApMinutes })
            .ToList();
        config.RaceEntryUrl = RaceEntryUrlEntry.Text?.Trim() ?? "";
        config.LastPort = LastPortEntry.Text?.Trim() ?? "";
        config.NextPort = NextPortEntry.Text?.Trim() ?? "";
        config.CourseType = CoursePicker.SelectedItem?.ToString() ?? "";

        // No picked list leaves the stored list id as it is.
        var picked = RaceRatingList.Picked(RatingListPicker, _ratingSets);
        if (picked != null) config.RatingListId = picked.Id;

        // Runs last, after every field, including the start and AP, has been written.
        BoatClock.PinIfGunPassed(config);
    }

    async void OnSaveClicked(object? sender, EventArgs e)
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        // Both snapshots are taken from the stored config before the form is applied, so the drift
        // and the rating-list change below compare saved state against the edited state.
        var startBefore = RaceStart(config);
        var listBefore = RaceRatingList.Resolve(_ratingSets, config.RatingListId).Id;

        ApplyFormToConfig(config);

        var startAfter = RaceStart(config);
        // Saved before the schedule shift and the rating-list note, so both work from the new
        // config.
        WatchSystemConfig.SaveToPreferences(config, true);

        ApplySailingInstructionsState();
        var listNote = ClassesFollowList(listBefore, config);

        // A moved start moves the watch schedule with it.
        var drift = startAfter - startBefore;
        // Example: a start moved from 10:00 to 10:30 gives +30 minutes of drift, and a 12:00–16:00
        // watch becomes 12:30–16:30. An empty schedule skips the shift and the re-arm of
        // notifications.
        if (drift != TimeSpan.Zero)
        {
            var shifted = FileManager.LoadSchedule();
            if (shifted.Count > 0)
            {
                foreach (var w in shifted)
                {
                    w.StartTime = w.StartTime.Add(drift);
                    w.EndTime   = w.EndTime.Add(drift);
                }
                FileManager.SaveSchedule(shifted);
                await WatchNotifications.RearmFromDiskAsync();
            }
        }

        // Pushes whatever is on disk now, including the shifted schedule.
        WatchSyncBridge.PushFromDiskAsync();

        // Geocode after the save and push, so its outcome can never affect a save.
        TriggerRaceStartGeocodeIfNeeded(config);

        await Dialogs.ShowAlert(this,
            "Saved",
            "Race details updated." + listNote,
            "OK");

        // Leaves the page only after the alert is dismissed.
        await Shell.Current.GoToAsync("//race");
    }

    static DateTime RaceStart(WatchSystemConfig config)
    {
        return config.EffectiveRaceStart;
    }

    /// <summary>
    /// Reports the saved rating list against the `listBefore` snapshot taken at the top of
    /// OnSaveClicked, applying the new list's class bands when it changed.
    /// </summary>
    string ClassesFollowList(Guid listBefore, WatchSystemConfig config)
    {
        var list = RaceRatingList.Resolve(_ratingSets, config.RatingListId);
        // An unchanged list yields an empty note, so the saved alert reads just "Race details
        // updated."
        if (list.Id == listBefore) return "";

        // The new list's class bands are applied only when the resolved list differs from the
        // snapshot.
        var fresh = ClassBandApply.ApplyToRace(list.Bands, null, true);
        var note = RaceRatingList.ChangeNote(RaceRatingList.NameOf(list), fresh);
        // Saved class starts are matched by class name, so the note asks for them to be checked
        // after the class bands change.
        if (config.ClassStarts.Count > 0)
            note += " The other classes' start times go by class name, so check them.";
        return note;
    }
}
