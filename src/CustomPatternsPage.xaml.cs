/*
 * Lists stored watch patterns and lets the user add, edit, copy or delete them, with an inline
 * form for new ones. Refresh loads every listed system, keeps the user's own plus, where
 * Capabilities.CanEditRaceSetup is true, any not flagged as someone else's, and sorts them by Code
 * into allPatterns for the list. The form's checkboxes, pickers and entries are linked by
 * handlers: ON/OFF hours and the rolling box decide which night modes and dog watches are offered,
 * and the standby inputs decide whether split fields appear. newNightModeChoices mirrors the
 * picker's labels so a selected index maps back to a mode. Saving validates, appends to the
 * custom-systems file and then reloads, while deleting may first ask the host phone to drop its
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class CustomPatternsPage : ContentPage
{
    // Night-mode choices corresponding to the picker's ItemsSource, in the same order. Kept aligned with NewNightModePicker's items.
    private List<NightWatchMode> newNightModeChoices = new();

    // Every listed pattern (mine plus the shared roster), kept so the editor can remove one by identity.
    private List<WatchSystemDefinition> allPatterns = new();

    public CustomPatternsPage()
    {
        InitializeComponent();
        FloatingAdd.Attach(this, AddPatternButton, AddPatternCard);
        // Start at index 0 so the split gate, which tests for index 2, begins hidden and a fresh
        // form has a defined standby position.
        NewStandbyPositionPicker.SelectedIndex = 0;
        // Each change to ON or OFF hours re-runs the night-mode gate, so the enabled boxes and
        // picker options never lag behind the typed numbers.
        NewOnHoursEntry.TextChanged += (_, _) => RefreshNewNightModeGate();
        NewOffHoursEntry.TextChanged += (_, _) => RefreshNewNightModeGate();
        NewStandbyEntry.TextChanged += (_, _) => RefreshNewStandbySplitGate();
        NewStandbyPositionPicker.SelectedIndexChanged += (_, _) => RefreshNewStandbySplitGate();
        NewStandbySplitBeforeEntry.TextChanged += (_, _) => RefreshNewStandbySplitAfterLabel();
        // Run both gates once so the initial state matches the empty fields, where ON and OFF both
        // parse as 0.
        RefreshNewNightModeGate();
        RefreshNewStandbySplitGate();
    }

    // MARK: - Formula edit event handlers

    private void OnNewNightModeCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        // Night mode and dog watches exclude each other; checking this box unchecks dog watches,
        // and the picker defaults to its first option if nothing was selected.
        NewNightModePicker.IsVisible = e.Value;
        if (e.Value && NewNightModePicker.SelectedIndex < 0)
            NewNightModePicker.SelectedIndex = 0;
        if (e.Value) NewDogWatchesCheck.IsChecked = false;
    }

    private void OnNewDogWatchesCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        // Mirror of the night-mode rule: checking dog watches unchecks night mode.
        if (e.Value) NewNightModeCheck.IsChecked = false;
        NewDogWatchHoursLabel.IsVisible = e.Value;
        NewDogWatchHoursEntry.IsVisible = e.Value;
        // Prefill only an empty entry, so a value the user typed survives toggling; half the ON
        // hours, at least 1, e.g. ON 4 gives 2, ON 1 or blank gives 1.
        if (e.Value && string.IsNullOrWhiteSpace(NewDogWatchHoursEntry.Text))
            NewDogWatchHoursEntry.Text = Math.Max(1, ParseInt(NewOnHoursEntry.Text, 0) / 2).ToString();
    }

    private void OnNewRollingCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        // Pair crew only applies to rolling rotations, so unchecking rolling also clears it;
        // rolling changes which night options are allowed, hence the gate refresh.
        NewPairCrewSection.IsVisible = e.Value;
        if (!e.Value) NewPairCrewCheck.IsChecked = false;
        RefreshNewNightModeGate();
    }

    private void OnNewStandbyCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        NewStandbyEntry.IsEnabled = e.Value;
        // Clearing both texts means a later re-check starts blank, which lets the split prefill
        // run again since it only fills an empty entry.
        if (!e.Value)
        {
            NewStandbyEntry.Text = string.Empty;
            NewStandbySplitBeforeEntry.Text = string.Empty;
        }
        NewStandbyPositionLabel.IsVisible = e.Value;
        NewStandbyPositionPicker.IsVisible = e.Value;
        NewStandbyDayNightRow.IsVisible = e.Value;
        RefreshNewStandbySplitGate();
    }

    // MARK: - New pattern formula edit

    private void RefreshNewNightModeGate()
    {
        int on = ParseInt(NewOnHoursEntry.Text, 0);
        int off = ParseInt(NewOffHoursEntry.Text, 0);
        bool compatible = NightWatchModeOptions.IsNightModeCompatible(on, off);
        NewNightModeCheck.IsEnabled = compatible;
        NewShortenNightGateLabel.IsVisible = !compatible;
        // Unchecking when incompatible keeps a disabled box from staying ticked.
        if (!compatible) NewNightModeCheck.IsChecked = false;

        // Dog watches need night-mode compatibility and the dog-watch rule for these ON hours and
        // the rolling flag; otherwise the box is disabled and cleared.
        bool dogWatchAllowed = compatible && NightWatchModeOptions.IsDogWatchAllowed(on, NewRequiresRollingCheck.IsChecked);
        NewDogWatchesCheck.IsEnabled = dogWatchAllowed;
        if (!dogWatchAllowed) NewDogWatchesCheck.IsChecked = false;

        RefreshNewNightModeOptions(on, NewRequiresRollingCheck.IsChecked);
    }

    /// <summary>
    /// Rebuilds the night-mode picker for the current ON hours and rolling flag, restoring the
    /// previous mode if it is still offered.
    /// </summary>
    private void RefreshNewNightModeOptions(int onHours, bool rolling)
    {
        // Preserve the previous selection inside NewNightModePicker if it still applies to the new rotation.
        var previous = (NewNightModePicker.SelectedIndex >= 0 && NewNightModePicker.SelectedIndex < newNightModeChoices.Count)
            ? newNightModeChoices[NewNightModePicker.SelectedIndex]
            : (NightWatchMode?)null;
        // Dog watches are left out of the picker because they have their own checkbox.
        var options = NightWatchModeOptions.For(onHours, rolling).Where(o => o.Mode != NightWatchMode.DogWatches).ToList();
        newNightModeChoices = options.Select(o => o.Mode).ToList();
        NewNightModePicker.ItemsSource = options.Select(o => o.Label).ToList();
        if (previous is { } mode) SelectNewNightMode(mode);
        else if (newNightModeChoices.Count > 0) NewNightModePicker.SelectedIndex = 0;
        // The gate note comes from EditPatternPage so both pages explain the restriction the same
        // way; an empty note hides the label.
        var note = EditPatternPage.NightModeGateNote(onHours, rolling);
        NewNightModeGateLabel.Text = note;
        NewNightModeGateLabel.IsVisible = note.Length > 0;
    }

    private void SelectNewNightMode(NightWatchMode mode)
    {
        // A mode no longer offered falls back to the first option, or to no selection (-1) when
        // the list is empty.
        int idx = newNightModeChoices.IndexOf(mode);
        NewNightModePicker.SelectedIndex = idx >= 0 ? idx : (newNightModeChoices.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// Returns None when nothing valid is selected, so callers always get a mode.
    /// </summary>
    private NightWatchMode SelectedNewNightMode() =>
        (NewNightModePicker.SelectedIndex >= 0 && NewNightModePicker.SelectedIndex < newNightModeChoices.Count)
            ? newNightModeChoices[NewNightModePicker.SelectedIndex]
            : NightWatchMode.None;

    private void RefreshNewStandbySplitGate()
    {
        // Split fields apply only to standby position index 2, the one case where the saved
        // definition keeps StandbySplitBeforeHours.
        bool visible = NewStandbyCheck.IsChecked && NewStandbyPositionPicker.SelectedIndex == 2;
        NewStandbySplitBeforeLabel.IsVisible = visible;
        NewStandbySplitBeforeEntry.IsVisible = visible;
        NewStandbySplitAfterLabel.IsVisible = visible;
        if (visible && string.IsNullOrWhiteSpace(NewStandbySplitBeforeEntry.Text))
        {
            int standbyHours = ParseInt(NewStandbyEntry.Text, 0);
            // Integer halving: 5 standby hours prefill 2 before, leaving 3 after.
            NewStandbySplitBeforeEntry.Text = (standbyHours / 2).ToString();
        }
        RefreshNewStandbySplitAfterLabel();
    }

    private void RefreshNewStandbySplitAfterLabel()
    {
        if (!NewStandbyCheck.IsChecked || NewStandbyPositionPicker.SelectedIndex != 2) return;
        int standbyHours = ParseInt(NewStandbyEntry.Text, 0);
        // Clamp before to 0..standby, e.g. standby 5 with 7 entered shows "5h before, 0h after"; a
        // negative standby is treated as 0.
        int before = Math.Clamp(ParseInt(NewStandbySplitBeforeEntry.Text, 0), 0, Math.Max(0, standbyHours));
        NewStandbySplitAfterLabel.Text = $"{before}h before, {Math.Max(0, standbyHours - before)}h after";
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Close the add form on every appearance, including returning from the edit page, and
        // reload because files may have changed meanwhile.
        SetAddFormOpen(false);
        Refresh();
    }

    private void Refresh()
    {
        // Patterns that are not the user's own appear only on a device that can edit race setup,
        // and never when flagged as someone else's.
        bool runsBoat = Capabilities.CanEditRaceSetup;
        allPatterns = FileManager.LoadAllListedCustomSystems()
            .Where(p => p.IsMine || (runsBoat && !p.IsSomeoneElses))
            .OrderBy(p => p.Code)
            .ToList();
        ShowPatterns();
        RefreshShareRow();
    }

    private void ShowPatterns()
    {
        // The lead-minutes setting is read once per display and passed to every row.
        int leadMinutes = WatchSystemConfig.LoadFromPreferences().HandoverLeadMinutes;
        PatternsList.ItemsSource = allPatterns
            .Select(p => new PatternRow(p, leadMinutes))
            .ToList();
    }

    // Shown only where this device can push its own systems to the boat.
    private void RefreshShareRow()
    {
        bool show = BoatSystemsService.CanPush;
        ShareRow.IsVisible = show;
        if (!show) return;
        // A recorded error takes precedence over the last result; with neither, a default
        // explanation is shown.
        ShareStatusLabel.Text = BoatSystemsService.LastError != null
            ? "Not sent to the boat yet — " + BoatSystemsService.LastError
            : BoatSystemsService.LastResult ?? "Your own systems go to the boat each time this phone syncs.";
    }

    private async void OnShareSystemsClicked(object? sender, EventArgs e)
    {
        try
        {
            // The button stays disabled during the send so it can't be started twice; finally
            // re-enables it and refreshes the status even when the send throws.
            ShareSystemsButton.IsEnabled = false;
            ShareStatusLabel.Text = "Sending…";
            await BoatSystemsService.SendNowAsync();
        }
        catch (Exception ex) { CrashLog.Record("share-systems", ex); }
        finally
        {
            ShareSystemsButton.IsEnabled = true;
            RefreshShareRow();
        }
    }

    // MARK: - Inline add form

    private void OnAddInlineClicked(object? sender, EventArgs e)
    {
        // Checks run in order and the first failure is shown, leaving the form open for
        // correction.
        string code = NewCodeEntry.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(code)) { ShowValidation("Name is required."); return; }
        int on = ParseInt(NewOnHoursEntry.Text, 0);
        int off = ParseInt(NewOffHoursEntry.Text, 0);
        if (on <= 0 || off <= 0) { ShowValidation("ON and OFF hours must both be greater than zero."); return; }

        // Compatibility is checked again here; when both boxes are somehow ticked, dog watches
        // wins over the picker's mode.
        NightWatchMode nightMode = NightWatchModeOptions.IsNightModeCompatible(on, off)
            ? (NewDogWatchesCheck.IsChecked ? NightWatchMode.DogWatches : NewNightModeCheck.IsChecked ? SelectedNewNightMode() : NightWatchMode.None)
            : NightWatchMode.None;
        bool rolling = NewRequiresRollingCheck.IsChecked;
        if (nightMode == NightWatchMode.DogWatches && !NightWatchModeOptions.IsDogWatchAllowed(on, rolling))
        {
            ShowValidation(rolling
                ? "Dog watches needs a fixed (non-rolling) rotation."
                : "Dog watches needs an even number of ON hours.");
            return;
        }
        int dogWatchHours = 0;
        // A blank dog-watch entry keeps 0.
        if (nightMode == NightWatchMode.DogWatches && !string.IsNullOrWhiteSpace(NewDogWatchHoursEntry.Text))
        {
            dogWatchHours = ParseInt(NewDogWatchHoursEntry.Text, 0);
            // Accepted range is 1 to 12 hours per dog watch.
            if (dogWatchHours < 1 || dogWatchHours > 12)
            {
                ShowValidation($"Each dog watch must be between 1 and {12} hours.");
                return;
            }
            // Entered equal to the even half — store 0 ("auto") so the two definitions can't drift apart.
            if (dogWatchHours == Math.Max(1, on / 2)) dogWatchHours = 0;
        }
        if (nightMode == NightWatchMode.ShortenOnAddToOff && !NightWatchModeOptions.IsShortenOnAddToOffAllowed(rolling))
        {
            ShowValidation("\"Shorten on, add to off\" needs Rolling shifts. Use \"Shorten both\" for a fixed rotation.");
            return;
        }

        // Name uniqueness is checked case-insensitively, and only against the custom-systems file,
        // not other listed patterns.
        var existing = FileManager.LoadCustomSystems();
        if (existing.Any(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)))
        {
            ShowValidation($"A custom pattern named '{code}' already exists.");
            return;
        }

        // Standby hours are stored only when standby is checked and positive; the split is stored
        // only for position index 2 and clamped to the standby hours, e.g. standby 6 with 8
        // entered saves 6.
        var newDef = new WatchSystemDefinition
        {
            Code = code,
            OnHours = on,
            OffHours = off,
            Summary = NewSummaryEntry.Text?.Trim() ?? "",
            RequiresRolling = rolling,
            PairCrew = rolling && NewPairCrewCheck.IsChecked,
            NightMode = nightMode,
            DogWatchHours = dogWatchHours,
            StandbyHours = NewStandbyCheck.IsChecked && int.TryParse(NewStandbyEntry.Text, out int sbh) && sbh > 0 ? sbh : null,
            StandbyPosition = (StandbyPosition)Math.Max(0, NewStandbyPositionPicker.SelectedIndex),
            StandbySplitBeforeHours = NewStandbyCheck.IsChecked && NewStandbyPositionPicker.SelectedIndex == 2 && int.TryParse(NewStandbySplitBeforeEntry.Text, out int sbb)
                ? Math.Clamp(sbb, 0, Math.Max(0, ParseInt(NewStandbyEntry.Text, 0)))
                : null,
            StandbyDayOnNightOff = NewStandbyCheck.IsChecked && NewStandbyDayNightCheck.IsChecked
        };
        // Appended, saved, then the form is cleared and closed before Refresh rebuilds the list.
        existing.Add(newDef);
        FileManager.SaveCustomSystems(existing);
        ClearInlineForm();
        SetAddFormOpen(false);
        Refresh();
    }

    /// <summary>
    /// Exactly one of the add button and the add card is visible at a time.
    /// </summary>
    private void SetAddFormOpen(bool open)
    {
        AddPatternCard.IsVisible = open;
        AddPatternButton.IsVisible = !open;
    }

    private void OnShowAddFormClicked(object? sender, EventArgs e) => SetAddFormOpen(true);

    private void OnCancelAddClicked(object? sender, EventArgs e)
    {
        ClearInlineForm();
        SetAddFormOpen(false);
    }

    private void ShowValidation(string message)
    {
        ValidationMessage.Text = message;
        ValidationMessage.IsVisible = true;
    }

    /// <summary>
    /// Resetting the checkboxes fires their handlers; the gate refreshes afterwards recompute
    /// visibility from the now-empty fields.
    /// </summary>
    private void ClearInlineForm()
    {
        NewCodeEntry.Text = string.Empty;
        NewOnHoursEntry.Text = string.Empty;
        NewOffHoursEntry.Text = string.Empty;
        NewSummaryEntry.Text = string.Empty;
        NewRequiresRollingCheck.IsChecked = false;
        NewPairCrewCheck.IsChecked = false;
        NewPairCrewSection.IsVisible = false;
        NewStandbyCheck.IsChecked = false;
        NewStandbyEntry.Text = string.Empty;
        NewStandbyPositionPicker.SelectedIndex = 0;
        NewStandbySplitBeforeEntry.Text = string.Empty;
        NewStandbyDayNightCheck.IsChecked = false;
        NewNightModeCheck.IsChecked = false;
        NewDogWatchesCheck.IsChecked = false;
        NewDogWatchHoursEntry.Text = string.Empty;
        RefreshNewNightModeGate();
        RefreshNewStandbySplitGate();
        ValidationMessage.IsVisible = false;
        ValidationMessage.Text = string.Empty;
    }

    // MARK: - Row action handlers

    private async void OnEditClicked(object? sender, EventArgs e)
    {
        // Each row button's BindingContext carries its PatternRow; any other sender is ignored.
        if ((sender as Button)?.BindingContext is not PatternRow row) return;
        if (row.Definition.IsSomeoneElses) return; // someone else's pattern — view it, but altering it stays with them
        await Navigation.PushAsync(new EditPatternPage(row.Definition, false));
    }

    private async void OnCopyClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not PatternRow row) return;
        var list = FileManager.LoadCustomSystems();
        // Copy names avoid clashes: "X (mine)", then "X (mine) 2", "X (mine) 3", and so on,
        // compared case-insensitively.
        string baseCode = $"{row.Code} (mine)";
        string newCode = baseCode;
        int n = 2;
        while (list.Any(p => string.Equals(p.Code, newCode, StringComparison.OrdinalIgnoreCase)))
        {
            newCode = $"{baseCode} {n}";
            n++;
        }
        // Only the properties listed below are carried to the copy; any others keep their
        // defaults.
        var d = row.Definition;
        list.Add(new WatchSystemDefinition
        {
            Code = newCode,
            OnHours = d.OnHours,
            OffHours = d.OffHours,
            StandbyHours = d.StandbyHours,
            Summary = d.Summary,
            Pros = d.Pros,
            Cons = d.Cons,
            RequiresRolling = d.RequiresRolling,
            PairCrew = d.PairCrew,
            NightMode = d.NightMode,
            DogWatchHours = d.DogWatchHours,
            StandbyPosition = d.StandbyPosition,
            StandbySplitBeforeHours = d.StandbySplitBeforeHours,
            StandbyDayOnNightOff = d.StandbyDayOnNightOff
        });
        FileManager.SaveCustomSystems(list);
        Refresh();
        // The alert follows Refresh so the new copy is already listed when the message shows.
        await Dialogs.ShowAlert(this, "Saved", $"'{newCode}' is now saved in your own list.", "OK");
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not PatternRow row) return;
        var def = row.Definition;
        if (def.IsSomeoneElses) return;
        // Matches by code case-insensitively and by author, so same-named patterns by someone else
        // are not removed.
        bool thisOne(WatchSystemDefinition p) => string.Equals(p.Code, row.Code, StringComparison.OrdinalIgnoreCase) && p.SameAuthorAs(def);

        // Only a copy that's our own can be asked of the host phone.
        bool canAskBoat = Capabilities.MirrorsAnotherDevicesBoat && def.IsMine && BoatClaimService.CanClaim;

        // Say what the removal will actually do — in particular that a copy on the host phone comes back otherwise.
        var existing = FileManager.LoadCustomSystems();
        // The note is added only when this device mirrors another's boat and the pattern is in the
        // local file.
        string mirrorNote = "";
        if (Capabilities.MirrorsAnotherDevicesBoat && existing.Any(thisOne))
        {
            mirrorNote = canAskBoat
                ? (CloudMail.CanSend
                    ? " The owner's and admins' phones are asked to remove their copy too, so it doesn't come back."
                    : " The host phone is asked to remove its copy too, so it doesn't come back.")
                : " This phone follows the host phone, which keeps its own copy, so it comes back on the next sync unless it is removed there as well.";
        }
        bool confirm = await Dialogs.ShowAlert(this, "Delete pattern",
            $"Delete '{row.Code}'? Any race configured to use it will need a new pick." + mirrorNote,
            "Delete", "Cancel");
        if (!confirm) return;

        bool askBoat = canAskBoat;
        // If the host phone can't remove its copy, the user chooses between deleting locally only
        // and cancelling the whole delete.
        if (askBoat && !await BoatSystemsService.TryRemoveAsync(def.Code))
        {
            string why = BoatSystemsService.LastError ?? "The host phone couldn't be reached.";
            if (!await Dialogs.ShowAlert(this, "Host phone not reached",
                    $"{why}\n\nIf you have shared '{row.Code}', the host phone still has a copy and it will come back here on the next sync. Connect to the same WiFi as the host phone and try again to remove it properly, or delete it from this phone only.",
                    "Delete here only", "Cancel"))
                return;
        }

        // Reloaded after the dialogs so the removal applies to current file contents, not the
        // earlier snapshot.
        var list = FileManager.LoadCustomSystems();
        list.RemoveAll(p => thisOne(p));
        FileManager.SaveCustomSystems(list);
        // The user's own patterns are also dropped from the separate own-systems store.
        if (def.IsMine) FileManager.RemoveMyCustomSystem(row.Code);
        // Mail goes out only when the host phone was asked and mail sending is available.
        if (askBoat && CloudMail.CanSend) CloudMail.SendSoon();
        Refresh();
    }

    /// <summary>
    /// Returns fallback for null, empty, non-numeric or out-of-range text, so callers never see a
    /// parse exception.
    /// </summary>
    private static int ParseInt(string? text, int fallback) => int.TryParse(text, out int v) ? v : fallback;
}
